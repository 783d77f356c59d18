using CommunicationLib.Parent;
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using CommunicationLib.Log;
using CommunicationLib.TCP;

namespace CommunicationLib.Model
{
    /// <summary>
    /// State for one TCP client. Apart from isConnected, members are plain values that other
    /// classes set; Memory and lastBufferTransfer start at 0.
    /// </summary>
    public class tcpClientModel : ITCPClientModel
    {
        /// <summary>
        /// This event is fired when the getClientMessage function receives a new packet
        /// </summary>
        public event Action<object, IClientEvent> clientMessage;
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
        /// Because the client channel can only listen and send objects at the same time, this option goes to sleep to listen when the client is sending an object.
        /// </summary>
        public object SendingLock { get; set; } = new object();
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
        /// The client can destroy and return the value of the entire client and the listener it contains to a specific variable. This variable can help reconnect the client.
        /// </summary>
        public int Memory { get; set; } = 0;
        /// <summary>
        /// The main object of the client that is constructed by Clinet Class is Tcp. This object is original
        /// .Net of the client class
        /// </summary>
        public TcpClient tcpClient { get; set; } = null;
        /// <summary>
        /// This object is the client configuration that performs the communication operations.
        /// </summary>
        public IConfigConnection config { get; set; } = null;
        /// <summary>
        /// This parameter defines the purpose of a segmented object such as an object or file sent from / to this channel
        /// </summary>
        public TransferType HaveTransfer { get; set; } = TransferType.None;
        /// <summary>
        /// This parameter sets the communication status of the client.
        /// </summary>
        public TCPConnectionType ConnectionType { get; set; }
        /// <summary>
        /// This setting determines how to communicate with the customer. The TCP client communicates through two main sources. RequestType or DeliveryType are the names of these two channels.
        /// </summary>
        public Guid ConnectionCode { get; set; } = Guid.Empty;
        public int lastBufferTransfer { get; set; } = 0;
        private bool _isConnected()
        {
            // A missing TcpClient or socket reports not connected instead of throwing.
            if (tcpClient?.Client == null) return false;
            // TcpClient.Connected reflects the last I/O operation, so a peer that dropped silently
            // still reads as connected until the next send or receive.
            return tcpClient.Connected;
        }
        public void invoke_clientMessage(IdataModelCore _data, ClientEvent clientEvent)
        {
            // Handlers run synchronously on the calling thread, and the sender they receive is the
            // data model.
            clientMessage?.Invoke(_data, clientEvent);
        }
        /// <summary>
        /// Order here: subscribers are dropped, the log archive for this config is deleted, and
        /// then the client leaves TCPclientConnect's list.
        /// </summary>
        public void resetEvent()
        {
            this.clientMessage = null;
            Log.Log.Getlogclass().delArchiveWithConfig(this.config);
            TCPclientConnect.getClientClass().removeClient(this);
        }
        /// <summary>
        /// Appends err as one line to log.txt in the working directory. Any failure is swallowed,
        /// so a debug write never throws to the caller.
        /// </summary>
        private void writeErrorForDebug(string err)
        {
            try
            {
                FileStream fs = new FileStream("log.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite);
                // OpenOrCreate starts at offset 0, so seeking to the end makes each write append
                // instead of overwriting.
                fs.Seek(0, SeekOrigin.End);
                var sw = new StreamWriter(fs);
                sw.WriteLine(err);
                // Disposing the writer flushes its buffer and also closes fs, so the following
                // Dispose has no further effect.
                sw.Dispose();
                fs.Dispose();
            }
            catch (Exception)
            {

            }

        }
    }
}
