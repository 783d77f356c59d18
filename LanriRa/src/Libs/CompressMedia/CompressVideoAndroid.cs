/*
 * Compresses a video on Android by piping the source file into a bundled ffmpeg binary, which
 * writes an H.264 MP4. Progress is reported into the chat message that carries the file. The one
 * shared instance holds the running process, the source stream and the message being updated, so
 * Convert first stops any earlier process. Convert blocks until ffmpeg exits. Progress from the
 * copy into ffmpeg's stdin reaches updateUI through ResaultTask; the end signal closes the source
 * and stops the process.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.Libs.CompressMedia
{
    public class CompressVideoAndroid
    {
        /// <summary>
        /// Target size in pixels for the longer side of the frame, applied by getScaleOption.
        /// </summary>
        const int maxWidth = 640;
        private static CompressVideoAndroid compressVideo { get; set; } = new CompressVideoAndroid();
        public static CompressVideoAndroid getClass() => compressVideo;
        private CompressVideoAndroid()
        {

        }

        ResaultTask resaultTask { get; set; }
        RecievedMessage messModel { get; set; }
        FileDetail fileDetai { get; set; }
        Stream fs { get; set; }
        Java.Lang.Process ffmpeg { get; set; }
        private string getPath()
        {
            string path = "/data/data/com.MILARO.lanrira/files";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return "/data/data/com.MILARO.lanrira/files/ffmpeg";
        }
        private bool isArm()
        {
            try
            {
                // If reading the ABI throws, the ARM binary is assumed.
                var abi = Android.OS.Build.CpuAbi;
                return abi.ToLower().Contains("arm");
            }
            catch
            {
                return true;
            }
        }
        private void CopyFFMPEG(Android.Content.Res.AssetManager asset, string path)
        {
            var ffmpegAsset = isArm() ? "ffmpeg-arm" : "ffmpeg-86";
            Stream input = asset.Open(ffmpegAsset);
            using (input)
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                input.CopyTo(fs);
                fs.Close();
                fs.Dispose();
            }
        }
        /// <summary>
        /// Copies the bundled encoder only on first use and marks it executable; any failure in
        /// copy or chmod removes the copy and reports not ready so Convert returns null.
        /// </summary>
        private bool isFFMPEGready(Android.Content.Res.AssetManager asset, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    CopyFFMPEG(asset, path);
                    if (Java.Lang.Runtime.GetRuntime().Exec("chmod 755 " + path).WaitFor() != 0)
                        throw new IOException("chmod 755 " + path);
                }
                return true;
            }
            catch
            {
                // A partial or non-executable copy would be taken as ready by the next call.
                try
                {
                    File.Delete(path);
                }
                catch
                {
                }
                return false;
            }
        }
        /// <summary>
        /// Scales the wider side to maxWidth and keeps the aspect ratio with -1. Rotation is
        /// applied first: 1920x1080 at 90° is treated as 1080x1920, which gives "scale=-1:640". Any
        /// metadata or parse failure falls back to width 640.
        /// </summary>
        private string getScaleOption(string path)
        {
            string conSizeH = $"-vf scale={maxWidth}:-1";
            try
            {
                var mmr = new Android.Media.MediaMetadataRetriever();
                mmr.SetDataSource(path);
                var width = mmr.ExtractMetadata(Android.Media.MetadataKey.VideoWidth);
                var height = mmr.ExtractMetadata(Android.Media.MetadataKey.VideoHeight);
                var rotation = mmr.ExtractMetadata(Android.Media.MetadataKey.VideoRotation);
                mmr.Release();
                if (rotation == "90" || rotation == "270")
                {
                    var x = height;
                    height = width;
                    width = x;

                }
                if (Int32.Parse(width) > Int32.Parse(height)) return conSizeH;
                else return $"-vf scale=-1:{maxWidth}";


            }
            catch
            {
                return conSizeH;
            }
        }
        private void ConvertData(Stream fs)
        {
            // Streams the source into ffmpeg's stdin asynchronously; the copy task goes to
            // ResaultTask with updateUI as its callback.
            var task = fs.CopyToAsync(ffmpeg.OutputStream);
            resaultTask = new ResaultTask();
            resaultTask.Resault = new Action<float, object>(updateUI);
            resaultTask.CheckTask(task, fs, null);
        }

        private void updateUI(float percent, object memory)
        {
            // A value of 2 is the end signal; other values are fractions, so 0.42 is shown as 42%.
            if (percent != 2)
            {
                fileDetai.Percent = (int)(percent * 100);

                MessagingCenter.Send<string, bool>($"{fileDetai.state}: {fileDetai.Percent}%", "Service", true);

                messModel.Message = fileDetai.toJasonI(fileDetai);
                // Blocks the callback until the message is saved.
                messModel.Edit().Wait();
                // The open chat is refreshed only while the app is awake and showing this
                // message's receiver.
                if (!StateApp.OnSleep)
                    if (SendRecieveMessage.UsertoChat.ID == messModel.fk_userReciever_rm_id)
                    SendRecieveMessage.UpdateResault?.Invoke(messModel.ID.ToString(), true);
            }
            else
            {
                try
                {
                    fs.Close();
                    fs.Dispose();
                }
                catch
                {

                }
                this.stopFFmpeg();


            }
        }
        /// <summary>
        /// Returns the output path, always with a .mp4 extension, or null when ffmpeg could not be
        /// made ready.
        /// </summary>
        public string Convert(string sourceFilePath, string conPath, RecievedMessage meesage)
        {

            // The previous process and stream are stopped before their fields are replaced.
            this.stopFFmpeg().Wait();
            this.messModel = meesage;
            this.fileDetai = JasonModels<FileDetail>.toModel(messModel.Message);
            fileDetai.state = CommunicationLib.Model.LogState.Compressing;

            var path = getPath();

            if (isFFMPEGready(AndroidStateApp.LastActivity.Assets, path))
            {
                conPath = Path.ChangeExtension(conPath, ".mp4");
                // ffmpeg asks before overwriting an existing output, and its stdin here carries
                // the video.
                if (File.Exists(conPath)) File.Delete(conPath);

                fs = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read);

                var conSizeH = getScaleOption(sourceFilePath);
                string extension = Path.GetExtension(sourceFilePath);
                // Input is read from stdin, using the source extension as a format hint. The
                // output is 25 fps baseline H.264 in yuv420p at CRF 28.
                var cmd = new List<string> { path, "-i", "pipe:" + extension, "-c:v", "libx264", "-crf", "28", "-pix_fmt", "yuv420p", "-profile:v", "baseline", "-level", "3.0", "-r", "25" };
                // Exec gets no shell, so "-vf" and its filter must be separate arguments.
                cmd.AddRange(conSizeH.Split(' '));
                cmd.AddRange(new[] { "-preset", "ultrafast", conPath });


                ffmpeg = Java.Lang.Runtime.GetRuntime().Exec(cmd.ToArray());
                // The encoder's output and progress are read away, so a full pipe never stops it.
                ffmpeg.InputStream.CopyToAsync(Stream.Null);
                ffmpeg.ErrorStream.CopyToAsync(Stream.Null);
                ConvertData(fs);
                // Returns only after ffmpeg exits, which follows stopFFmpeg closing stdin on the
                // end signal.
                ffmpeg.WaitFor();
                return conPath;
            }
            else return null;
        }

      
      

        /// <summary>
        /// Closes stdin first and waits until ffmpeg has finished writing and exited, then kills the
        /// process if it is still there. Every step swallows errors, so this never throws.
        /// </summary>
        public async Task stopFFmpeg()
        {
            try
            {
                if (ffmpeg != null)
                {
                    try
                    {

                        if (ffmpeg.OutputStream.CanWrite)
                        {
                            ffmpeg.OutputStream.Close();
                            ffmpeg.OutputStream.Dispose();
                            await Task.Run(() => ffmpeg.WaitFor());
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        ffmpeg.DestroyForcibly();
                    }
                    catch
                    {
                    }

                }
            }
            catch
            {
            }
            try
            {
                // The source stream is closed here as well, so stopping also ends an unfinished
                // copy.
                if (fs != null)
                    if (fs.CanRead)
                    {
                        fs.Close();
                        fs.Dispose();
                    }
            }
            catch
            {
            }
        }
    }
}
