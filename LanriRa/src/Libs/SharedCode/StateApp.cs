/*
 * Decides where the app keeps its files and holds app-wide state that other code shares. SavePath
 * takes a base folder through its path setter and derives the Server, Convert, Camera and Voice
 * subfolders from it. Its helpers create folders when needed, build local and server file names
 * and remove the subfolders. StateApp passes device queries to AndroidStateApp when platform is
 * "Android" and otherwise returns fixed defaults. It also holds delegates that other code assigns
 * and that OpenFile and RecVoice call. Set the path before using the subfolder fields, which start
 * as empty strings.
 */
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.TCP;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriRa.Libs.SharedCode
{
    public static class SavePath
    {
        private static string _path = "";
        public static string path
        {
            get { return _path; }
            set
            {
                _path = value;
                setupAppPath();
                // setupAppPath has just set AppPath. When that folder starts with "/", the
                // subfolders go under it and the given value only feeds _path, which getPath,
                // getPathTosave and getServerPath use.
                string appath = AppPath.StartsWith("/") ? AppPath : _path;
                Serverpath = System.IO.Path.Combine(appath, "Server");
                Convertpath = System.IO.Path.Combine(appath, "Convert");
                Camerapath = System.IO.Path.Combine(appath, "Camera");
                Voicepath = System.IO.Path.Combine(appath, "Voice");
            }
        }
        private static void setupAppPath()
        {
            // Directory.CreateDirectory does nothing if the folder already exists, so setting path
            // again is harmless.
            string appPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UserDataFile");
            Directory.CreateDirectory(appPath);
            AppPath = appPath;
        }
        public static string Serverpath = "";
        public static string Convertpath = "";
        public static string Voicepath = "";
        public static string Camerapath = "";
        public static string AppPath = "";
        /// <summary>
        /// Each folder is deleted with its contents in a separate try, so a missing or locked
        /// folder does not stop the remaining deletes.
        /// </summary>
        public static void deleteCatch()
        {
            try
            {
                System.IO.Directory.Delete(Voicepath, true);
            }
            catch { }
            try
            {
                System.IO.Directory.Delete(Serverpath, true);
            }
            catch { }
            try
            {
                System.IO.Directory.Delete(Convertpath, true);
            }
            catch { }
            try
            {
                System.IO.Directory.Delete(Camerapath, true);
            }
            catch { }
        }
        public static string getVoicePath()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Voicepath);
                // The name comes from GUIDMaker.DateMaker with the last page's user ID. If that
                // call or the folder creation throws, the method returns "", so callers must check
                // for it.
                string dateMaker = CommunicationLib.Log.GUIDMaker.DateMaker(ClientConnect.getClass().lastPage.userID.ToString());
                return Path.Combine(Voicepath, "vc-" + dateMaker + ".mp3");
            }
            catch { }
            return "";
        }

        public static string getVoicePath(string fileName)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Voicepath);
                return Path.Combine(Voicepath, fileName);
            }
            catch { }
            return "";
        }
        /// <summary>
        /// filename and fileFormat are joined with no separator, so fileFormat must carry its own
        /// dot, for example "photo" + ".jpg".
        /// </summary>
        public static string getPathTosave(string code, string filename, string fileFormat)
        {
            System.IO.Directory.CreateDirectory(_path);
            return Path.Combine(_path, filename + fileFormat);
        }
        public static string getPath(string filename)
        {
            System.IO.Directory.CreateDirectory(_path);
            return Path.Combine(_path, filename);
        }

        /// <summary>
        /// Looks in _path first. If the file is missing but a file with the same name and an .mp4
        /// extension exists, that file is renamed to the requested name. If the file is still
        /// missing, the Server subfolder path is returned without checking that it exists. Example:
        /// "a.mp3" is absent and "a.mp4" is present, so "a.mp4" is moved to "a.mp3" and that path
        /// is returned.
        /// </summary>
        public static string getServerPath(string filename)
        {
            System.IO.Directory.CreateDirectory(_path);
            string path = Path.Combine(_path, filename);
            if (!System.IO.File.Exists(path))
            {
                string oldpatToConvert = Path.ChangeExtension(path, ".mp4");
                if (System.IO.File.Exists(oldpatToConvert))
                {
                    File.Move(oldpatToConvert, path);
                }
            }
            if (!System.IO.File.Exists(path))
            {
                System.IO.Directory.CreateDirectory(Serverpath);
                path = Path.Combine(Serverpath, filename);
            }
            return path;
        }
        /// <summary>
        /// Keeps at most 25 characters of the base name and appends "-" plus
        /// Calculating.changeSize(size). For truncated names an extra "." is placed before the
        /// extension, which already starts with a dot.
        /// </summary>
        public static string getCorrectName(string name, long size)
        {
            string fename = Path.GetFileNameWithoutExtension(name);
            int nameLen = fename.Length > 25 ? 25 : fename.Length;
            string filesubname = fename.Substring(0, nameLen);
            if (fename.Length > 25)
                return filesubname + "." + Path.GetExtension(name) + "-" + Calculating.changeSize(size);
            else
                return filesubname + Path.GetExtension(name) + "-" + Calculating.changeSize(size);
        }

        public static string getUnLockPath(string path)
        {
            // ChangeExtension with "" keeps a trailing dot, which the next line removes. Example:
            // "clip.mp3.lock" becomes "clip.mp3." and then "clip.mp3".
            string ln = Path.ChangeExtension(path, "");
            ln = ln.Substring(0, ln.Length - 1);
            return ln;
        }
        public static string getServerFileName(string localName, lockStatus lockStatus, string Code)
        {

            string path = localName;
            string lockSuffix = "";
            // For any status whose name contains "Lock", the outer extension is removed before the
            // name is split, and StaticValues.lockformat is added back at the very end.
            if (lockStatus.ToString().Contains("Lock")) { path = getUnLockPath(path); lockSuffix = StaticValues.lockformat; }
            string extentione = Path.GetExtension(path);
            string name = Path.GetFileNameWithoutExtension(path);
            // The base name is cut to 50 characters, and "-" plus Code goes between it and the
            // extension. Example: "report.pdf" with Code "7" gives "report-7.pdf".
            if (name.Length > 50)
                name = name.Substring(0, 50);
            return name + "-" + Code + extentione + lockSuffix;
        }

        public static string getConvertPath(string inp)
        {
            string filename = Path.GetFileName(inp);
            System.IO.Directory.CreateDirectory(Convertpath);
            return Path.Combine(Convertpath, filename);
        }
        /// <summary>
        /// Returns true only when the file exists and holds at least size bytes, so a partly
        /// written file returns false.
        /// </summary>
        public static bool isFileExits(string localPath, long size)
        {
            FileInfo fi = new FileInfo(localPath);
            if (fi.Exists)
                if (fi.Length >= size)
                    return true;
            return false;
        }
    }
    public static class StateApp
    {
        static string appJob { get; set; } = "LanriRa";
        public static string  AppJob {
            get {
                return appJob;
            }
            set {
                appJob = value;
                // Every change is broadcast under the "appJob" message, with the new value as the
                // sender.
                MessagingCenter.Send<string>(value, "appJob");
            }
        }

        public static Action<string[]> FileResault;
        /// <summary>
        /// Off Android the defaults are: not silent, speaker on and device free. The SpeakerMode
        /// setter does nothing there.
        /// </summary>
        public static bool isSilent
        {
            get
            {
                if (platform == "Android")
                    return AndroidStateApp.isSilent;
                return false;
            }
        }
        public static bool SpeakerMode
        {
            get
            {
                if (platform == "Android")
                    return AndroidStateApp.SpeakerMode;
                return true;
            }
            set
            {
                if (platform == "Android")
                    AndroidStateApp.SpeakerMode = value;
            }
        }
        public static bool isDeviceFree
        {
            get
            {
                if (platform == "Android")
                    return AndroidStateApp.isDeviceFree;
                return true;
            }
        }

        /// <summary>
        /// On Android the page resource "State" wins when present; "Sleep" also marks that a new
        /// message arrived. Without that key the background check decides, and any exception counts
        /// as asleep. Elsewhere only that resource tells it.
        /// </summary>
        public static bool OnSleep {
            // On Android, a "State" entry other than "Sleep" skips the background check and ends
            // at return false.
            get
            {
                if (platform == "Android") {
                    try {
                        if (App.Current.MainPage.Resources.ContainsKey("State"))
                        {
                            string state = (string)App.Current.MainPage.Resources["State"];
                            if (state == "Sleep")
                            {
                                newMessage = true;
                                return true;
                            }
                    }else return AndroidStateApp.isApplicationInTheBackground();
                }catch {
                        return true;
                    }
                }
                // The other heads tell it through the App alone (OnSleep and OnResume).
                else if (App.Current?.MainPage?.Resources.TryGetValue("State", out object appState) == true)
                    return (string)appState == "Sleep";
                return false;
            }
        }
        /// <summary>
        /// newMessage reads and clears this value, so only the first read after a set sees true.
        /// </summary>
        static bool NewMessage { get; set; }
        public static bool newMessage
        {
            get
            {
                var res = NewMessage;
                NewMessage = false;
                return res;
            }
            set
            {
                NewMessage = value;
            }
        }

        public static bool Mute
        {
            get; set;
        }
        public static bool UserMuteState
        {
            get; set;
        }

        public static void DisplayOn()
        {
            if (platform == "Android")
                AndroidStateApp.TurnDisplayOn();
        }

        public static Object SaveState;
        public static Object SaveStateService;
        /// <summary>
        /// Compared against "Android" throughout. If it is null or any other value, every member
        /// takes its non-Android branch.
        /// </summary>
        public static string platform;
        public static void SetDeviceState(int _mode, int ringerMode)
        {
            if (platform == "Android")
                AndroidStateApp.SetDeviceState(_mode, ringerMode);
        }

        /// <summary>
        /// Marks the file as seen and downloaded, writes it back into the message as JSON and saves
        /// it before any playback starts. Because the method is async void, the caller cannot await
        /// it or catch its exceptions.
        /// </summary>
        public static async void OpenFile(RecievedMessage mes, FileDetail fd, string path, MessageAppModel messageAppModel = null)
        {
            fd.seen = true;
            fd.Requestedstate = LogState.Downloaded;
            mes.Message = JasonModels<FileDetail>.toJason(fd);
            await mes.Edit();
            // Refreshes the open chat only when it belongs to this message's receiver.
            if (SendRecieveMessage.UsertoChat.ID == mes.fk_userReciever_rm_id)
                SendRecieveMessage.UpdateResault?.Invoke(mes.ID.ToString(), true);
            if (mes.mediaType == MediaType.VoiceFile || mes.mediaType == MediaType.cInfo)
            {
                // Voice and cInfo messages go to PlayStopVoice. If that call throws, including
                // when the delegate is unassigned, the path is sent as a "Play" message instead.
                try
                {
                    PlayStopVoice.Invoke(path, true, messageAppModel);
                }
                catch
                {
                    MessagingCenter.Send(path, "Play");
                }
            }
            else
            {
                MessagingCenter.Send(path, "Play");
            }
        }
        public static string lastVoice = null;
        public static Action<string, bool , MessageAppModel> PlayStopVoice;
        public static string VoiceLen;
        public static Func<bool, bool, bool> RecFunc;
        public static Action updateSpeakerState;
        public static Action<string> updateGallery;
        /// <summary>
        /// Returns false when RecFunc is unassigned or anything throws. If a voice was last
        /// playing, it first calls PlayStopVoice with an empty path and true, then passes start and
        /// save to RecFunc.
        /// </summary>
        public static bool RecVoice(bool start, bool save)
        {
            try
            {

                if (RecFunc == null) return false;
                if (lastVoice != null) PlayStopVoice.Invoke("", true, null);
                return RecFunc.Invoke(start, save);
            }
            catch { }
            return false;
        }
    }
}
