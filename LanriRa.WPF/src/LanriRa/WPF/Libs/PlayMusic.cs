/*
 * Plays embedded sounds in two separate SoundPlayer slots: one used by Play and stop, another by
 * PlayCall and stopCall. Each play stops and disposes the slot's previous player before loading
 * the named manifest resource, once or looping. PlayCall also ignores a repeat of the same
 * resource within 700 ms, tracked in static fields that every instance shares. Errors, including
 * an unknown resource name, are swallowed, so nothing plays.
 */
using LanriRa.Libs.SharedCode;
using System;
using System.IO;
using System.Media;
using System.Reflection;

namespace LanriRa.WPF.Libs
{
    public class PlayMusic
    {
        private SoundPlayer mediaPlayer;
        private SoundPlayer mediaCall;
        Assembly myAssembly= Assembly.GetExecutingAssembly();
        Stream myStream = null;
        public void Play(string resource = "noti.mp3",bool loop = false)
        {
            try
            {
                // Skips the sound while CallFunctions reports a call whose answerType is anything
                // other than Ongoing.
                if (CallFunctions.GetClass().OnCall)
                    if (CallFunctions.GetClass().CallDetail.answerType
                        != Models.DBViewModel.AnswerType.Ongoing)
                        return;
                // Stopping first means a new sound replaces the slot's current one instead of
                // overlapping it.
                stop();
                Stream strm = getByName(resource);
                if (strm!=null)
                {
                    mediaPlayer = new SoundPlayer(strm);
                    mediaPlayer.Load();
                    if (!loop)
                    {
                        mediaPlayer.Play();
                    }
                    else mediaPlayer.PlayLooping();
                }
                
            }catch{
              
            }
        }
        public void stop()
        {
            if (mediaPlayer != null)
            {
                mediaPlayer.Stop();
                mediaPlayer.Dispose();
                
            }
        }
        /// <summary>
        /// Static, so the 700 ms repeat guard holds across all PlayMusic instances.
        /// </summary>
        static string songName = "";
        static DateTime LastPlay = DateTime.Now;

        /// <summary>
        /// Example: the same name asked again 500 ms after the last recorded play gives false, 800
        /// ms after gives true, and a different name always gives true.
        /// </summary>
        static bool canPlay(string name)
        {
            if (songName == name)
                if (DateTime.Now.Subtract(LastPlay).TotalMilliseconds <= 700)
                    return false;
            return true;
        }
        static void setPlay(string name)
        {
            songName = name;
            LastPlay = DateTime.Now;
           
        }
        public void PlayCall(string resource = "noti.mp3" ,bool loop=false)
        {
            try
            {
                if (!canPlay(resource)) return;
                stopCall();
                Stream strm = getByName(resource);
                // Recorded after canPlay passes and before the null check, so a missing resource
                // still starts the 700 ms window.
                setPlay(resource);
                if (strm != null)
                {
                    mediaCall = new SoundPlayer(strm);
                    mediaCall.Load();
                    if (!loop)
                        mediaCall.Play();
                    else mediaCall.PlayLooping();
                }

            }
            catch { }
        }
        public void stopCall()
        {
            if (mediaCall != null)
            {
                mediaCall.Stop();
                mediaCall.Dispose();

            }
        }
        public Stream getByName(string name)
        {
            myAssembly = Assembly.GetExecutingAssembly();
            // GetManifestResourceStream returns null for an unknown name, so the next line throws
            // and the calling method's catch ends the play.
            myStream = myAssembly.GetManifestResourceStream(name);
            myStream.Position = 0;
            return myStream;
        }
        public string[] getAllResourceNames<T>(T _class)
        {
            // The assembly searched is the one that defines T; the argument's value is not read.
            return typeof(T).Assembly.GetManifestResourceNames();
        }
    }
}
