/*
 * Runs call audio through a shared AudioClass instance and the shared UDPServise instance.
 * StartRecording sets SendData as the capture callback, so each captured buffer is sent over UDP,
 * or the mute packet is sent in its place while StateApp.Mute is set. Incoming audio reaches
 * DataToPlay, which plays it only after StartPlaying has set up the player. If the UDP service is
 * no longer running, the next captured buffer stops both capture and playback.
 */
using LanriRa.Libs.SharedCode;
using NHRD_Client.Lib;
using System;
using System.Threading.Tasks;

namespace LanriRa.WPF.Libs
{
    /// <summary>
    /// Sends microphone audio for a call over UDP and plays the received audio.
    /// </summary>
    public class SystemAudio
    {
        private UDPServise udpservice = UDPServise.getClass();
        /// <summary>
        /// While muted, this 1-byte packet replaces the audio data, keeping the stream going
        /// without sound.
        /// </summary>
        private byte[] mutePacket = new byte[1] { 124 };
        private bool sendLocalPort;
        private AudioClass audioClass { get; set; } = AudioClass.getClass();
        public bool isRecording { get => audioClass.isRecording; }
        public bool isPlay { get => audioClass.isPlay; }
        public void StartRecording()
        {
            // The guard keeps a second call from replacing the callback or restarting capture that
            // is already running.
            if (!isRecording)
            {
                sendLocalPort = true;
                audioClass.onNewData = SendData;
                audioClass.StartRecord(0);
            }
        }
        public void StartPlaying()
        {
            // If the player cannot be set up, recording is stopped along with playback.
            try
            {
                if (!isPlay)
                {
                    audioClass.SetupPlayer();
                }
            }
            catch { Stop(); }
        }
        public void Stop()
        {
            audioClass.StopRecording();
            audioClass.StopPlay();
        }
        public void DataToPlay(byte[] data)
        {
            try
            {
                if (isPlay)
                {
                    audioClass.Play(data);
                }
            }
            catch { }

        }

        private async void SendData(byte[] data)
        {
            try
            {
                if (udpservice.isRunning)
                {
                    if (StateApp.Mute)
                        udpservice.sendData(mutePacket, sendLocalPort);
                    else
                        udpservice.sendData(data, sendLocalPort);
                }
                else
                {
                    // When the UDP service is down, the next buffer waits 100 ms and then calls
                    // Stop, so capture ends instead of producing buffers that are never sent.
                    await Task.Delay(100);
                    Stop();
                }
            }
            catch { }
        }
    }
}
