/*
 * Adds the TcpListener, its list of TcpClients, and a StopAcceptingClient flag set through
 * StopAcceptingClients.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace CommunicationLib.Parent
{
    public interface ITCPListenerModel : IListenerModel, IError
    {
        TcpListener Listener { get; set; }
        List<TcpClient> tcpClients { get; set; }
        bool StopAcceptingClient { get; }
        void StopAcceptingClients(bool stop);
    }
}
