/*
 * A byte source read into sbyte buffers, with blocking check, length, current position and seek.
 */
namespace javazoom.jl.decoder
{
    internal interface Source
    {
        bool Seekable { get; }
        int read(sbyte[] b, int offs, int len);
        bool willReadBlock();
        long length();
        long tell();
        long seek(long pos);
    }
}
