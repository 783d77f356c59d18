/*
 * Transfer direction; None is 0 and is therefore the default.
 */
namespace CommunicationLib.Parent
{
    public enum TransferType
    {
        None = 0,
        Sending = 1,
        Recieving = 2
    }
}
