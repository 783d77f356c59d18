/*
 * Declares a connection's address and side; only ConnectionType is settable, and the endpoint
 * changes through changeEndPoint.
 */
using CommunicationLib.Model;
using System.Net;

namespace CommunicationLib.Parent
{
    public interface IConfigConnection
    {
        string ip { get; }
        int port { get; }
        IPEndPoint EndPoint { get; }
        eventType type { get; }
        ConnectionType ConnectionType { get; set; }
        void changeEndPoint(IPEndPoint endPoint);
    }
}
