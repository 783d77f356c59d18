/*
 * Lists the video capture devices or captures one photo from a chosen device by running an
 * external program. takePhoto does its work on a thread-pool task and refreshes the device list
 * through getDevices on each call. With more than one camera and no index, it returns the camera
 * names so the caller can call again with a zero-based index. Otherwise it starts CamInterFace.exe
 * with a target file path and a device number, waits for it to exit, and returns that path if the
 * file now exists.
 */
using AForge.Video.DirectShow;
using CommunicationLib.Log;
using LanriRa.Libs.SharedCode;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace LanriRa.WPF.Libs
{
    public class DirectShow
    {
        private VideoCaptureDevice videoSource;
        /// <summary>
        /// Replaced on each takePhoto call by getDevices, so device counts and names are never
        /// older than the current call.
        /// </summary>
        FilterInfoCollection cameras;

        /// <summary>
        /// Returns camera names, a one-item list holding the saved photo path, or null.
        /// </summary>
        public async Task<List<string>> takePhoto(int index = -1)
        {
            return await Task.Run(() =>
            {
                getDevices();
                // Only the default index of -1 with several cameras produces the name list; the
                // caller's index is its position in that list.
                if (cameras.Count > 1 && index == -1)
                {
                    List<string> names = new List<string>();
                    for (int i = 0; i < cameras.Count; i++)
                    {
                        names.Add(cameras[i].Name);
                    }
                    return names;
                }
                else
                {

                    if (cameras.Count == 1 || index != -1)
                    {
                        // The device number passed on is one-based: a single camera with no index
                        // gives 1, and index 0 from the name list gives 1, index 2 gives 3.
                        if (index == -1) index = 1;
                        else index++;
                        // The file name is built from the current page's userID through GUIDMaker
                        // and SavePath, then given a .jpg extension.
                        string date = GUIDMaker.DateMaker(ClientConnect.getClass().lastPage.userID.ToString());
                        string fileName = SavePath.getConvertPath(date) + ".jpg";


                        string arguments = String.Format("/filename \"{0}\" /devnum {1}", fileName, index);

                        ProcessStartInfo processStartInfo = new ProcessStartInfo();

                        #region config
                        processStartInfo.FileName = Path.Combine(Environment.CurrentDirectory, "CamInterFace.exe");
                        processStartInfo.Arguments = arguments;
                        processStartInfo.RedirectStandardOutput = true;
                        processStartInfo.RedirectStandardError = true;
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.CreateNoWindow = true;
                        #endregion

                        using Process process = new Process();
                        process.StartInfo = processStartInfo;
                        process.EnableRaisingEvents = true;
                        try
                        {


                            process.Start();
                            // The task blocks until the external program exits; no timeout is set,
                            // so a program that never exits keeps this task running.
                            process.WaitForExit();


                            // The file's existence is the only success test; the exit code and the
                            // redirected output are not read.
                            if (File.Exists(fileName))
                            {
                                return new List<string> { fileName };
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                    // Reached with zero cameras and no index, when the process fails to start or
                    // throws, or when no file was written.
                    return null;
                }
            });
        }
        void getDevices()
        {
            cameras = new FilterInfoCollection(FilterCategory.VideoInputDevice);
        }

    }
}
