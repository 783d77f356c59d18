/*
 * Four output channel choices with fixed values 0 to 3: both, left, right or downmix.
 */
namespace javazoom.jl.decoder
{
    internal enum OutputChannelsEnum
    {
        BOTH_CHANNELS = 0,
        LEFT_CHANNEL = 1,
        RIGHT_CHANNEL = 2,
        DOWNMIX_CHANNELS = 3,
    }
}
