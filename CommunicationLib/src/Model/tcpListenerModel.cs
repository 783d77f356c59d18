using CommunicationLib.Parent;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace CommunicationLib.Model
{
    /// <summary>
    /// State for one TCP listener. StopAcceptingClient starts false and currentError starts null.
    /// </summary>
    public class tcpListenerModel : ITCPListenerModel
    {
        /// <summary>
        /// base class of TcpListener
        /// </summary>
        public TcpListener Listener { get; set; }

        /// <summary>
        /// the configuration of listener that defined by user
        /// </summary>
        public IConfigConnection config { get; set; }

        /// <summary>
        /// the state of listener work 
        /// </summary>
        public bool isListen { get; set; }

        /// <summary>
        /// access to all connects which have been connected by this listener
        /// </summary>
        public List<TcpClient> tcpClients { get; set; }

        /// <summary>
        /// to control the listener thread
        /// </summary>
        public CancellationTokenSource cancellation { get; set; }

        public string currentError { get; set; } = null;
        /// <summary>
        /// Only the flag changes here; the TcpListener itself is left running.
        /// </summary>
        public void StopAcceptingClients(bool stop)
        {
            this.StopAcceptingClient = stop;
        }



        public bool StopAcceptingClient { get; private set; } = false;
        public event Action<object, IEvent> newClient;

        public void invoke_newClient(TcpClient client, IEvent _event)
        {
            // Handlers get the accepted TcpClient as the sender, and run synchronously on the
            // calling thread.
            newClient?.Invoke(client, _event);
        }

        /// <summary>
        /// Drops every subscriber, then unregisters this model from TCPListener's list.
        /// </summary>
        public void resetEvent()
        {
            this.newClient = null;
            CommunicationLib.TCP.TCPListener.getListenerClass().removeListener(this);
        }

    }
}
