/*
 * Extends the client model with a UdpClient and a clientMessage event raised through
 * invoke_clientMessage with a byte array.
 */
using CommunicationLib.Model;
using CommunicationLibNF.UDP;
using System;
using System.Net.Sockets;

namespace CommunicationLib.Parent
{
    public interface IUDPclientModel : IClientModel, IError
    {
        event Action<object, IUDPClientEvent> clientMessage;
        UdpClient udpClient { get; set; }
        void invoke_clientMessage(byte[] _data, UDPClientEvent clientEvent);
    }
}
