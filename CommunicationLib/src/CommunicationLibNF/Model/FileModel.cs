using System;

namespace CommunicationLibNF.Model
{
    /// <summary>
    /// One chunk of a file body on the wire and the offset in the file where it starts.
    /// </summary>
    [Serializable]
    public class FileModel
    {
        public byte[] data { get; set; }
        public long offset { get; set; }
    }
}
