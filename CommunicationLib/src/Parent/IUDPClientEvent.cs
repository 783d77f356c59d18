/*
 * Declares the event object for a UDP client, exposing that client.
 */
namespace CommunicationLib.Parent
{
    public interface IUDPClientEvent : IEvent
    {
        IUDPclientModel client { get; }

    }
}
