using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.WPF.Libs;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Xamarin.Forms;
using Xamarin.Forms.Platform.WPF;

namespace LanriRa.WPF
{
    /// <summary>
    /// The Windows head's start: one instance, the app in the window, the tray icon, and the
    /// helpers joined to the messages and hooks of the app that they serve.
    /// </summary>
    public class MainWindow : FormsApplicationPage
    {
        /// <summary>
        /// Set by the tray's Exit: closing the window then ends the app instead of hiding it.
        /// </summary>
        public static bool close = false;
        private TrayNoti trayNoti = new TrayNoti();
        private PlayMusic playMusic = new PlayMusic();
        private SystemAudio systemAudio = new SystemAudio();
        private RecordVoice recordVoice = new RecordVoice();
        private DirectShow directShow = new DirectShow();
        private ShowNotif showNotif;

        [STAThread]
        public static void Main()
        {
            // A second start brings the running instance forward and ends.
            if (!NumberOfApp.isOne())
                return;
            var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.Run(new MainWindow());
        }

        public MainWindow()
        {
            Title = "LanriRa";
            Forms.Init();
            LoadApplication(new LanriRa.App());
            trayNoti.start(this);
            showNotif = new ShowNotif(this);
            showNotif.Show();
            StateApp.RecFunc = recordVoice.RecVoice;
            StateApp.PlayStopVoice = recordVoice.PlayVoice;
            MessagingCenter.Subscribe<string, bool>(this, "PlayCall", (sound, loop) =>
            {
                if (sound == "stop")
                    playMusic.stopCall();
                else
                    playMusic.PlayCall(sound, loop);
            });
            MessagingCenter.Subscribe<RecievedMessage, Person>(this, "NewMessageNotify", (message, person) =>
            {
                showNotif.ShowAlert();
                playMusic.Play();
            });
            MessagingCenter.Subscribe<string>(this, "Calling", state =>
            {
                if (state == "Start")
                {
                    systemAudio.StartPlaying();
                    systemAudio.StartRecording();
                }
                else
                    systemAudio.Stop();
            });
            MessagingCenter.Subscribe<byte[]>(this, "addSound", data => systemAudio.DataToPlay(data));
            MessagingCenter.Subscribe<string>(this, "appJob", job => trayNoti.Setjob(job));
            MessagingCenter.Subscribe<string>(this, "WinState", state => Dispatcher.Invoke(() =>
            {
                if (state == "hide")
                    Hide();
                else
                    Show();
            }));
            MessagingCenter.Subscribe<string>(this, "bringTofront", s => Dispatcher.Invoke(() =>
            {
                Show();
                WindowState = System.Windows.WindowState.Normal;
                new BringToFront().show();
            }));
            MessagingCenter.Subscribe<string>(this, "Browse", kind => Dispatcher.Invoke(() => Browse(kind)));
            MessagingCenter.Subscribe<string>(this, "Play", path =>
            {
                try
                {
                    Process.Start(path);
                }
                catch { }
            });
        }

        /// <summary>
        /// "Files" and "Photos" open the file dialog; "Camera" takes a photo, first asking which
        /// camera when there is more than one. What is picked goes to StateApp.FileResault.
        /// </summary>
        private async void Browse(string kind)
        {
            string[] files = null;
            if (kind == "Camera")
            {
                var res = await directShow.takePhoto();
                // More than one entry is the list of camera names.
                if (res != null && res.Count > 1)
                {
                    string name = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Camera:", "Cancel", null, res.ToArray());
                    res = res.Contains(name) ? await directShow.takePhoto(res.IndexOf(name)) : null;
                }
                files = res?.ToArray();
            }
            else
            {
                var dialog = new OpenFileDialog { Multiselect = true };
                if (kind == "Photos")
                    dialog.Filter = "Photos|*.jpg;*.jpeg;*.png;*.bmp;*.gif";
                if (dialog.ShowDialog(this) == true)
                    files = dialog.FileNames;
            }
            if (files != null)
                StateApp.FileResault?.Invoke(files);
        }

        /// <summary>
        /// Closing hides the window to the tray, unless the tray's Exit set close.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!close)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }
    }
}
