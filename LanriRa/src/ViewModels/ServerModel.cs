/*
 * View model for the server screen. It reads listener and client state from shared singletons and
 * offers commands to stop the server, toggle client acceptance, add files and clear the cache. The
 * constructor resets server events on the shared ConnectionResaults instance, attaches this
 * model's client and message handlers, and installs a StateApp.FileResault callback that copies or
 * compresses incoming files into SavePath.Serverpath. addFile sets fileQuality before sending its
 * Browse message, and that callback reads fileQuality whenever it runs. The computed properties
 * State, Color, AcceptClient, Count and FCount refresh only when PropertyChanged is raised with
 * their names.
 */
using CommunicationLib.TCP;
using LanriRa.Libs;
using LanriRa.Libs.CompressMedia;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    public class ServerModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared instance from getClass, so the handlers attached in the constructor live on an
        /// object other code also uses.
        /// </summary>
        private ConnectionResaults cr = ConnectionResaults.getClass();
       
        private FileQuality fileQuality { get; set; }
        public ServerModel()
        {
            Enable = true;
            // The events are reset before this model's handlers are attached to them.
            cr.resetServerEvent();
            cr.NewClientResault += Cr_NewClientResault;
            cr.NewMessageResault += Cr_NewMessageResault;
            FilesResault();
            
           
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private bool enable { get; set; }
        public bool Enable
        {
            get { return enable; }
            set
            {
                enable = value;
                OnPropertyChanged("Enable");
            }
        }
        public string State
        {
            get
            {
                // Only the first listener from getAllListener is checked, and State is "Online"
                // while that listener still accepts clients.
                if (TCPListener.getListenerClass().getAllListener()[0].StopAcceptingClient == false)
                    return "Online";
                else
                    return "Offline";
            }
        }

        public Color Color
        {
            get
            {
                // Color is derived from the State string, so bindings see a new color only when
                // "Color" is raised, as StopAccepting does.
                if (State == "Online")
                {
                    return Color.GreenYellow;
                }
                else
                    return Color.Red;
            }
        }

       
        public Command Stop
        {
            get
            {
                return new Command(async () => {
                    // The file callback is cleared after stopping, so files picked later are no
                    // longer saved, and the tables are deleted before navigating away.
                    cr.StopWorking(true, false);
                    StateApp.FileResault = null;
                    await new LastPage().DeleteAllTable();
                    ChangePage<ClientOrServerViewModel>.ChangePageTo(false, 2000, "", "#888", "#222");
                });
            }
        }
        public Command addFile
        {
            get
            {
                return new Command(async () => {
                    string action = "";
                    // Only the WPF platform is offered the extra Screenshot action.
                    if (StateApp.platform == "WPF")
                        action = await Application.Current.MainPage.DisplayActionSheet("Browse Files:", "Cancel", null, "Select Photos", "Screenshot", "Select Files");
                    else
                        action = await Application.Current.MainPage.DisplayActionSheet("Browse Files:", "Cancel", null, "Select Photos", "Select Files");
                    // Cancel or a dismissed sheet matches no case and leaves fileQuality as it
                    // was.
                    switch (action)
                    {
                        case "Select Files":
                            // fileQuality is set before the message goes out, because the
                            // FileResault callback reads it when the chosen files come back.
                            fileQuality = FileQuality.Orginal;
                            MessagingCenter.Send("Files", "Browse");
                            break;
                        case "Select Photos":
                            fileQuality = FileQuality.CompressedImage;
                            MessagingCenter.Send("Photos", "Browse");
                            break;
                        case "Screenshot":
                            fileQuality = FileQuality.Orginal;
                            screenShot();
                            break;

                    }
                });
            }
        }
        public Command delC
        {
            get
            {
                return new Command(async () => {
                    try
                    {

                        // Any exception from the dialog or from deleteCatch is swallowed, and
                        // FCount is raised in either case.
                        bool res = await Application.Current.MainPage.DisplayAlert("Note!", "Are you sure?", "Yes", "No");
                        if (res)
                        {
                            SavePath.deleteCatch();
                        }
                    }
                    catch { }
                    OnPropertyChanged("FCount");
                });
            }
        }
        public string AcceptClient
        {
            get
            {
                if (TCPListener.getListenerClass().getAllListener()[0].StopAcceptingClient == true)
                    return "Accept";
                else
                    return "Stop Accept";
            }
        }
        public Command StopAccepting
        {
            get
            {
                return new Command(() =>
                {
                    CommunicationLib.Parent.ITCPListenerModel listener = TCPListener.getListenerClass().getAllListener()[0];

                    // The current flag is negated, so each call toggles acceptance, and all three
                    // dependent properties are raised afterwards.
                    listener.StopAcceptingClients(!listener.StopAcceptingClient);
                    OnPropertyChanged("AcceptClient");
                    OnPropertyChanged("State");
                    OnPropertyChanged("Color");
                });
            }
        }
        public int Count
        {
            get
            {
                return TCPclientConnect.getClientClass().getCountClients();
            }
        }
        public int FCount
        {
            get
            {
                // The folder is created first so that GetFiles has a directory to read, and only
                // files at its top level are counted.
                System.IO.Directory.CreateDirectory(SavePath.Serverpath);
                return System.IO.Directory.GetFiles(SavePath.Serverpath).Length;
            }
        }
        public string  IPselected
        {
            get
            {
                var config = TCPListener.getListenerClass().getAllListener()[0].config;
                return $"{config.ip}:{config.port}";
            }
            
        }
        private void FilesResault()
        {
            // The whole batch runs on a background task, and a failure on one file only skips that
            // file.
            StateApp.FileResault = async (files) =>
            {
                await Task.Run(() =>
                {
                    foreach (var file in files)
                    {
                        try
                        {
                            // The stamp from DateMaker("0") goes between the name and the
                            // extension, so "photo.jpg" becomes "photo-" + stamp + ".jpg".
                            string filename = System.IO.Path.GetFileNameWithoutExtension(file) + "-" + CommunicationLib.Log.GUIDMaker.DateMaker("0") + System.IO.Path.GetExtension(file);
                            string path = System.IO.Path.Combine(SavePath.Serverpath, filename);
                            // fileQuality is read when each file is handled, so a change made
                            // while the batch runs affects the files still left.
                            if (fileQuality == FileQuality.CompressedImage)
                            {
                                var resault = CompressingMedia.CompressMedia(file, path, null, FileQuality.CompressedImage);
                                // A null result from compression falls back to a plain copy, which
                                // overwrites any file already at that path.
                                if (resault == null)
                                    System.IO.File.Copy(file, path, true);
                            }
                            else
                                System.IO.File.Copy(file, path, true);
                        }
                        catch
                        {
                            // A file that could not be copied or compressed is told to the user.
                            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.DisplayAlert("Error!", "Could not add " + System.IO.Path.GetFileName(file) + "!", "OK"); });
                        }
                    }
                    // Raised once after the whole batch and from the background thread, not once
                    // per file.
                    OnPropertyChanged("FCount");
                });
            };
             
        }
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void Cr_NewMessageResault(CommunicationLib.Parent.IClientEvent client, CommunicationLib.Parent.IdataModelCore data)
        {
            // A message with null data from a client that is no longer connected counts as a
            // disconnect and refreshes Count.
            if (data == null)
            {
                if (client.client.isConnected == false)
                    OnPropertyChanged("Count");
            }
        }
        private void Cr_NewClientResault(CommunicationLib.Parent.ITCPClientModel client)
        {
            OnPropertyChanged("Count");
        }
        private async void screenShot()
        {
            // The window is hidden and given 900 ms to leave the screen before the capture, then
            // shown again whether or not the capture worked.
            MessagingCenter.Send("hide", "WinState");
            await Task.Delay(900);
            var res=CompressImage.CaptureScreen("0",true);
            // FCount is raised only when CaptureScreen returns a non-null result.
            if (res != null)
                OnPropertyChanged("FCount");
            MessagingCenter.Send("show", "WinState");
        }
    }
}
