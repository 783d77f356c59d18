/*
 * Declares UDP receiving with an error count and a read timeout, and sending with or without an
 * explicit IPEndPoint.
 */
using System.Net;

namespace CommunicationLib.Parent
{
    public interface IUDPMessage
    {
        void getMessage(IUDPclientModel client, int NumberOfErrs, int timeOutReading);
        void sendMessage(IUDPclientModel client, byte[] data);
        void sendMessage(IUDPclientModel client, byte[] data, IPEndPoint endPoint);
    }
}
