// Plain stand-in for NAudio.Lame's LameMP3FileWriter, which is not served: it lets RecordVoice.cs
// compile; it encodes nothing and writes nothing to its stream.
using NAudio.Wave;
using System;
using System.IO;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : IDisposable
    {
        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate) { }

        public void Write(byte[] buffer, int offset, int count) { }

        public void Dispose() { }
    }
}
