using CommunicationLib.Parent;
using CommunicationLibNF.UDP;
using System;
using System.Net.Sockets;
using System.Threading;

namespace CommunicationLib.Model
{
    /// <summary>
    /// State for one UDP client. isConnected is computed on each read; sendState starts at 0 and
    /// TransferCode at Guid.Empty.
    /// </summary>
    public class UDPClientModel : IUDPclientModel
    {
        /// <summary>
        /// This event is fired when the getClientMessage function receives a new packet
        /// </summary>
        public event Action<object, IUDPClientEvent> clientMessage;
        /// <summary>
        /// Check that the client is running
        /// </summary>
        public bool isRuning { get; set; } = false;
        ///<summary>
        /// Check the connection of the client with the destination server
        /// </summary>
        public bool isConnected
        {
            get
            {
                return _isConnected();
            }
        }
        /// <summary>
        /// If there is a problem in sending, receiving, listening channel and executing clientMessage event, this class gives the problem to the user with this parameter.
        /// </summary>
        public string currentError { get; set; } = null;
        /// <summary>
        /// Cancel the listening stream of the client channel
        /// </summary>
        public CancellationTokenSource cancellation { get; set; } = null;
        /// <summary>
        /// The object sends the state of sending the segmented object. Argument -1 means the completion and receiving of the entire object by the destination, and any negative number means that the target has no object or has not yet sent it.
        /// </summary>
        public int sendState { get; set; }
        /// <summary>
        /// This parameter displays the send code of the last segmented object. If this parameter is Guide.empity, it means that no segment object has been sent in this channel..
        /// </summary>
        public Guid TransferCode { get; set; } = Guid.Empty;
        /// <summary>
        /// The main object of the client that is constructed by Clinet Class is Udp. This object is original
        /// .Net of the client class
        /// </summary>
        public UdpClient udpClient { get; set; } = null;
        /// <summary>
        /// This object is the client configuration that performs the communication operations.
        /// </summary>
        public IConfigConnection config { get; set; } = null;
        /// <summary>
        /// This parameter defines the purpose of a segmented object such as an object or file sent from / to this channel
        /// </summary>
        public TransferType HaveTransfer { get; set; } = TransferType.None;
        /// <summary>
        /// This setting determines how to communicate with the customer. The TCP client communicates through two main sources. RequestType or DeliveryType are the names of these two channels.
        /// </summary>
        public Guid ConnectionCode { get; set; } = Guid.Empty;
        private bool _isConnected()
        {
            // With no UdpClient, the model reports not connected instead of throwing.
            if (udpClient == null) return false;
            // Socket.Connected reflects the state as of the last operation on the socket, not a
            // live probe of the remote side.
            return udpClient.Client.Connected;
        }
        public void invoke_clientMessage(byte[] _data, UDPClientEvent clientEvent)
        {
            // Handlers run synchronously on the calling thread, and the sender they get is the raw
            // byte array, not this model. With no subscribers nothing happens.
            clientMessage?.Invoke(_data, clientEvent);
        }
        /// <summary>
        /// Drops every subscriber at once, then unregisters this model from UDPConnection's client
        /// list. clientMessage stays empty until something subscribes again.
        /// </summary>
        public void resetEvent()
        {
            this.clientMessage = null;
            UDPConnection.getClientClass().removeClient(this);
        }
    }
}
