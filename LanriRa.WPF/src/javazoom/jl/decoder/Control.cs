/*
 * Playback control: playing and random-access flags, a settable position, start, stop and pause.
 */
namespace javazoom.jl.decoder
{
    internal interface Control
    {
        bool Playing { get; }
        bool RandomAccess { get; }
        double Position { get; set; }
        void start();
        void stop();
        void pause();
    }
}
