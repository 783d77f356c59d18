/*
 * Supplies a Stream for a named resource when implementers are asked for one.
 */
using System.IO;

namespace javazoom.jl.decoder
{
    internal interface JavaLayerHook
    {
        Stream getResourceAsStream(string name);
    }
}
