/*
 * Reads and sets Android audio state through the AudioManager system service and signals the UI
 * through MessagingCenter. Changes to the speaker and to the headset jack both go to
 * settingSensor, which sends a "Sensore" message. Setting isAudioJackPlugged during a call
 * (CallFunctions.OnCall) turns the speaker off if it was on and calls StateApp.updateSpeakerState;
 * otherwise it only resends the sensor state. Each property fetches the AudioManager again on
 * every access.
 */
using Android.App;
using Android.Content;
using Android.Media;
using LanriRa;
using Xamarin.Forms;
using static Android.Provider.Settings;
namespace LanriRa.Libs.SharedCode
{
    public static class AndroidStateApp
    {
        static bool _isAudioJackPlugged = false;
        public static Activity LastActivity;
        public static bool isAudioJackPlugged
        {
            get {
                return _isAudioJackPlugged;
            }
            set
            {
              // The flag is stored before anything else, so the SpeakerMode setter below already
              // reads the new jack state.
              _isAudioJackPlugged = value;
                // Outside a call only the stored flag changes and no message is sent.
                if (!CallFunctions.GetClass().OnCall)return;
                bool oldSpeaker = SpeakerMode;
                // Plugging in while the speaker is on: setting SpeakerMode false sends the sensor
                // message itself (false | true = true), so only the speaker-state callback remains
                // here.
                if (oldSpeaker && value)
                {
                    SpeakerMode = false;
                    try
                    {
                        StateApp.updateSpeakerState?.Invoke();
                    }
                    catch { }
                }
                else settingSensor(oldSpeaker, value);
                }
        }
        public static bool isSilent
        {
            get
            {
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                // Vibrate counts as silent as well.
                if (am.RingerMode == RingerMode.Silent || am.RingerMode == RingerMode.Vibrate)
                {
                    return true;
                }
                return false;
            }
        }

        public static bool isDeviceFree
        {
            get
            {
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                // The device counts as busy whenever the audio mode is InCommunication or InCall.
                if (am.Mode == Mode.InCommunication || am.Mode == Mode.InCall)
                {
                    return false;
                }
                return true;
            }
        }
        public static bool SpeakerMode
        {
            get
            {
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                return am.SpeakerphoneOn;

            }
            set
            {
              
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                am.SpeakerphoneOn = value;
                // Every speaker change resends the sensor message, using the current jack flag.
                settingSensor(value, isAudioJackPlugged);
            }
        }
        public static Mode DeviceStateMode
        {
            get
            {
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                return am.Mode;
            }
            set
            {
                AudioManager am = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                am.Mode = value;
            }
        }
        private static void settingSensor(bool speaker, bool jack)
        {
            // The value is speaker OR jack; for example, speaker off with the jack plugged sends
            // true.
            MessagingCenter.Send<string, bool>("", "Sensore", (speaker|jack));
        }
        /// <summary>
        /// Casts _mode directly to the Android Mode enum and sets it on the AudioManager. Any
        /// exception is ignored.
        /// </summary>
        public static void SetDeviceState(int _mode, int ringerMode)
        {
            try
            {
                Mode mode = (Mode)_mode;
                RingerMode rm = (RingerMode)ringerMode;
                AudioManager audioManager = (AudioManager)Android.App.Application.Context.GetSystemService(Context.AudioService);
                audioManager.Mode = mode;
            }
            catch { }
        }
        public static void TurnDisplayOn()
        {
            // Only posts a "Display" message for subscribers to act on.
            MessagingCenter.Send<string>("", "Display");
        }

        /// <summary>
        /// Asks the system for this process's importance. Anything other than Foreground, or an
        /// exception, counts as background.
        /// </summary>
        public static bool isApplicationInTheBackground()
        {
            try
            {
                ActivityManager.RunningAppProcessInfo myProcess = new ActivityManager.RunningAppProcessInfo();
                ActivityManager.GetMyMemoryState(myProcess);
                return myProcess.Importance != Importance.Foreground;
            }
            catch { return true; }
        }
      
    }
    }
