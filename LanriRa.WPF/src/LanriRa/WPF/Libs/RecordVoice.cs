/*
 * Records microphone audio as MP3 into memory and plays saved voice notes while updating a message
 * model's display. Recording starts through RecVoice with start true; a later call with start
 * false stops the microphone, flushes the encoder and optionally writes the bytes to a file.
 * Microphone buffers are encoded on the capture callback under a lock that the stop path also
 * takes. Playback uses one static MediaPlayer and static state, so only one voice note plays at a
 * time across all instances. A timer rewrites the playing note's text each second, and a stop
 * restores its original text.
 */
using NAudio.Lame;
using NAudio.Wave;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DBViewModel;
using System;
using System.IO;
using Xamarin.Forms;

namespace LanriRa.WPF.Libs
{
    public class RecordVoice
    {
        private WaveInEvent mic;
        private LameMP3FileWriter mp3Writer;
        /// <summary>
        /// Non-null from startRec until RecVoice finishes a stop; RecVoice uses this to detect a
        /// recording that must be stopped before a new one starts.
        /// </summary>
        private MemoryStream memoryStream;
        private DateTime recStart;
        /// <summary>
        /// Shared by Mic_DataAvailable and stopRec so no buffer is written while the encoder is
        /// being disposed.
        /// </summary>
        private readonly object writing = new object();

        public bool RecVoice(bool start, bool save)
        {
            try
            {
                if (start)
                {
                    // A start while already recording first ends the earlier recording; its bytes
                    // are not saved.
                    if (memoryStream != null)
                        stopRec();
                    recStart = DateTime.Now;
                    // recStart is set just before so the saved length covers the whole recording.
                    return startRec();
                }
                else
                {
                    // stopRec disposes the encoder first, so the stream holds the final frames
                    // when it is read below.
                    stopRec();
                    var path = "";
                    if (save)
                    {
                        path = SavePath.getVoicePath();
                        if (path != "")
                            System.IO.File.WriteAllBytes(path, memoryStream.ToArray());
                        // The length that the voice note's bubble shows (PreparingFile).
                        StateApp.VoiceLen = DateTime.Now.Subtract(recStart).ToString(@"mm\:ss");
                        StateApp.lastVoice = path;
                    }
                    else StateApp.lastVoice = null;
                    // Clearing the stream marks that no recording is active.
                    memoryStream = null;
                    // True only when saving was asked for and a path was obtained; a stop without
                    // a prior start fails on the null microphone or stream and returns false.
                    if (path == "") return false;
                    return true;

                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// These statics hold the one playback in progress: its player, path, original length text
        /// and model.
        /// </summary>
        static System.Windows.Media.MediaPlayer mplayer = new System.Windows.Media.MediaPlayer();
        static bool Stoped = true;
        static Remeinder TimeRemeinder = new Remeinder();
        static string LastPath;
        static string VoiceLen;
        static MessageAppModel LastMessageAppModel;

        public void PlayVoice(string Path, bool Stop, MessageAppModel messageAppModel)
        {
            try
            {
                // Asking for a different path than the last one first stops the current note, so
                // its model returns to the Play state.
                if (Path != "")
                    if (LastPath != Path)
                        PlayVoice("", true, null);
                // The same path while playing skips this branch; with Stop true it stops, which
                // makes repeated calls a play/stop toggle.
                if (Path != "" && Stoped)
                {
                    StateApp.lastVoice = Path;
                    LastMessageAppModel = messageAppModel;
                    // The model's Message is captured before it is overwritten below, so the stop
                    // path can restore it.
                    VoiceLen = messageAppModel.Message;
                    LastPath = Path;
                    Stoped = false;
                    mplayer.Open(new Uri(Path, UriKind.Absolute));
                    mplayer.Play();
                    // The static player keeps one handler of each: the stop path runs once an end.
                    mplayer.MediaEnded -= VoiceEnded;
                    mplayer.MediaEnded += VoiceEnded;
                    mplayer.MediaFailed -= VoiceEnded;
                    mplayer.MediaFailed += VoiceEnded;
                    LastMessageAppModel.fileColor = Color.FromHex("#81c286");
                    LastMessageAppModel.FileState = "Stop";
                    LastMessageAppModel.Message = "00:00/" + VoiceLen;
                    LastMessageAppModel.deliveryType = LastMessageAppModel.deliveryType;
                    // The reminder is set to 1000 ms and its handler writes the player's position,
                    // giving text such as 00:07/00:15 while playing.
                    TimeRemeinder.setRemeinder(1000, false);
                    TimeRemeinder.remeind += new Action(() =>
                    {
                        if (LastMessageAppModel != null)
                        {
                            LastMessageAppModel.FileState = "Stop";
                            LastMessageAppModel.fileColor = Color.FromHex("#81c286");
                            LastMessageAppModel.Message = mplayer.Position.ToString(@"mm\:ss") + "/" + VoiceLen;
                            LastMessageAppModel.deliveryType = LastMessageAppModel.deliveryType;
                        }
                    });
                }
                else
                if (Stop)
                {
                    if (mplayer != null)
                    {
                        mplayer.Stop();
                        mplayer.Close();
                        Stoped = true;
                        StateApp.lastVoice = null;
                        // Cancelling the reminder stops the position updates before the model is
                        // reset to its Play state.
                        TimeRemeinder.Cancellation();
                        if (LastMessageAppModel != null)
                        {
                            LastMessageAppModel.fileColor = Color.FromHex("#8b6789");
                            LastMessageAppModel.FileState = "Play";
                            LastMessageAppModel.Message = VoiceLen;
                            LastMessageAppModel.deliveryType = LastMessageAppModel.deliveryType;
                        }

                    }

                }
            }
            catch
            {
                // Resetting the flag lets the next call start playback again after a failure.
                Stoped = true;
            }
        }

        private void VoiceEnded(object sender, EventArgs e)
        {
            // Runs the stop path when the media ends or fails, resetting the model.
            PlayVoice("", true, null);
        }

        private bool stopRec()
        {
            try
            {
                // A stop without a prior startRec throws here on the null microphone and returns
                // false.
                mic.StopRecording();
                // The encoder writes its last frames now, before the recording's bytes are read.
                lock (writing)
                {
                    mp3Writer?.Dispose();
                    mp3Writer = null;
                }
                return true;
            }
            catch { }
            return false;
        }

        private bool startRec()
        {
            try
            {
                // A new microphone and stream are made for each recording.
                mic = new WaveInEvent();
                memoryStream = new MemoryStream();
                // The encoder format, 16 kHz mono, matches the microphone format set below; the
                // last argument is the bitrate.
                mp3Writer = new LameMP3FileWriter(memoryStream, new WaveFormat(16000, 1), 16);
                mic.DeviceNumber = 0;
                mic.WaveFormat = new WaveFormat(16000, 1);
                mic.DataAvailable += Mic_DataAvailable;
                mic.RecordingStopped += Mic_RecordingStopped;
                mic.StartRecording();
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The microphone is disposed only after recording has actually stopped; a late stop of an
        /// earlier recording disposes only its own microphone, not the one of a recording started since.
        /// </summary>
        private void Mic_RecordingStopped(object sender, StoppedEventArgs e)
        {
            if (sender != mic)
            {
                ((IDisposable)sender).Dispose();
                return;
            }
            // After a stopRec the encoder is already null here, so only the microphone is
            // disposed.
            if (mic != null)
            {
                mic.Dispose();
                mic = null;
            }

            if (mp3Writer != null)
            {
                mp3Writer.Dispose();
                mp3Writer = null;
            }
        }

        private void Mic_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Once stopRec has cleared the encoder, late buffers are dropped.
            lock (writing)
                if (mp3Writer != null)
                    mp3Writer.Write(e.Buffer, 0, e.BytesRecorded);
        }
    }
}
