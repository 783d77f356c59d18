/*
 * Connection roles; Unknowen and all share the value 0, so they compare equal.
 */
namespace CommunicationLib.Parent
{
    public enum TCPConnectionType
    {
        None = -1,
        Unknowen = 0,
        Download = 1,
        Send = 2,
        all = 0
    }
}
