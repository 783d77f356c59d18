using NAudio.Wave;
using System;

namespace NHRD_Client.Lib
{
    /// <summary>
    /// Call audio with NAudio: the microphone in 50 ms frames of 16 kHz 16-bit mono PCM handed to
    /// onNewData, and a speaker that plays the frames given to Play in that same format.
    /// </summary>
    public class AudioClass
    {
        private AudioClass() { }
        private static AudioClass audioClass = new AudioClass();
        // singelton
        public static AudioClass getClass()
        {
            return audioClass;
        }

        private readonly WaveFormat format = new WaveFormat(16000, 16, 1);
        private WaveInEvent mic;
        private WaveOutEvent speaker;
        private BufferedWaveProvider buffer;
        public Action<byte[]> onNewData;
        public bool isRecording { get { return mic != null; } }
        public bool isPlay { get { return speaker != null; } }

        /// <summary>
        /// Without a microphone the recording does not start and isRecording stays false.
        /// </summary>
        public void StartRecord(int deviceNumber)
        {
            var microphone = new WaveInEvent { DeviceNumber = deviceNumber, WaveFormat = format, BufferMilliseconds = 50 };
            microphone.DataAvailable += (sender, e) =>
            {
                byte[] data = new byte[e.BytesRecorded];
                Array.Copy(e.Buffer, data, e.BytesRecorded);
                onNewData?.Invoke(data);
            };
            try
            {
                microphone.StartRecording();
                mic = microphone;
            }
            catch { microphone.Dispose(); }
        }

        public void SetupPlayer()
        {
            buffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true };
            var player = new WaveOutEvent();
            player.Init(buffer);
            player.Play();
            speaker = player;
        }

        public void StopRecording()
        {
            mic?.Dispose();
            mic = null;
        }

        public void StopPlay()
        {
            speaker?.Dispose();
            speaker = null;
        }

        /// <summary>
        /// Each frame relayed by the server starts with the sender's local port as 5 digits
        /// (SystemAudio sends with sendLocalPort), so the sound is what follows them; the empty
        /// frame sent while the peer is muted plays nothing.
        /// </summary>
        public void Play(byte[] data)
        {
            if (data.Length > 5)
                buffer.AddSamples(data, 5, data.Length - 5);
        }
    }
}
