/*
 * Extends the client model with the TcpClient, a SendingLock object, Memory, a connection role,
 * the last buffer transfer size, and a clientMessage event raised through invoke_clientMessage.
 */
using CommunicationLib.Model;
using CommunicationLib.TCP;
using System;
using System.Net.Sockets;

namespace CommunicationLib.Parent
{
    public interface ITCPClientModel : IClientModel, IError
    {
        event Action<object, IClientEvent> clientMessage;
        TcpClient tcpClient { get; set; }
        object SendingLock { get; set; }
        int Memory { get; set; }
        TCPConnectionType ConnectionType { get; set; }
        int lastBufferTransfer { get; set; }
        void invoke_clientMessage(IdataModelCore _data, ClientEvent clientEvent);
        
    }
}
