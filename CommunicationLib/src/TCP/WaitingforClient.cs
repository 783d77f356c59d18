/*
 * Runs the accept loop for one listener model until the model stops listening or its token is
 * cancelled. Each accepted socket raises newClient.
 */
using CommunicationLib.Error;
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.TCP
{
    public class WaitingforClient : IWatingforClient
    {
        public async void waitingForClient(ITCPListenerModel _tcpListener, IErrorWriter errorWriter)
        {
            while (_tcpListener.isListen)
            {
                try
                {
                    var client = await _tcpListener.Listener.AcceptTcpClientAsync();
                    // A socket accepted just as the listener is cancelled makes this throw, and
                    // the catch then leaves the loop without registering that socket.
                    _tcpListener.cancellation.Token.ThrowIfCancellationRequested();
                    if (client != null)
                    {
                        // While StopAcceptingClient is set, connections are accepted and closed at
                        // once, so peers are turned away without stopping the listener.
                        if (_tcpListener.StopAcceptingClient) client.Close();
                        else
                        {
                            _tcpListener.tcpClients.Add(client);
                            IEvent _event = ListenerEvent.setEvent(ConfigTCP.setConfig(client.Client.RemoteEndPoint, eventType.Client, ConnectionType.Text), _tcpListener.config);
                            _tcpListener.invoke_newClient(client, _event);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errorWriter.writeError(ex, _tcpListener);
                    // Other errors are logged and the loop keeps accepting; only a cancelled token
                    // ends it from here.
                    if (_tcpListener.cancellation.Token.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }
    }
}
