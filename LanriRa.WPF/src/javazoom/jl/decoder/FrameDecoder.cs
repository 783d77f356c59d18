/*
 * Declares one operation that decodes a frame, with no arguments or result.
 */
namespace javazoom.jl.decoder
{
    internal interface FrameDecoder
    {
        void decodeFrame();
    }
}
