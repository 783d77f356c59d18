/*
 * Distinguishes the listener side from the client side; Listener is 0 and is therefore the
 * default.
 */
namespace CommunicationLib.Model
{
    public enum eventType
    {
        Listener = 0,
        Client = 1
    }
}
