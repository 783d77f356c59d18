/*
 * Manages outgoing and accepted TCP client connections through one shared instance. Models are
 * created by setNewClient and kept in a list that most readers copy or query under a lock. An
 * outgoing client goes through Connect, which opens the socket within a time limit and, once
 * connected, starts the inherited getMessage reader and sends an order carrying this instance's
 * ConnectionCode. An accepted socket goes through setClientwithClient, which starts reading
 * without sending the code. CheckClient counts checks and disconnects clients that stay stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using CommunicationLib.Parent;
using CommunicationLib.Error;
using CommunicationLib.Message;
using CommunicationLib.Log;
using CommunicationLib.Model;

namespace CommunicationLib.TCP
{
    public class TCPclientConnect : SendGetMessageClient , ITCPclient
    {
        public int getCountClients()
        {
            return clients.Count;
        }
        /// <summary>
        /// The code stamped on every connection-info message this instance sends; setConnectionCode
        /// changes it only for later sends.
        /// </summary>
        public Guid ConnectionCode { get; private set; } = GUIDMaker.make();
        private List<ITCPClientModel> clients { get; set; } = new List<ITCPClientModel>();
        private TCPclientConnect(IErrorWriter error)
        {
            errorWriter = error;
        }
        private static ITCPclient TCPConnect { get; set; } = new TCPclientConnect(new ErrorWriter()); 

        public void setConnectionCode(Guid _ConnectionCode)
        {
            ConnectionCode = _ConnectionCode;
        }
        public static ITCPclient getClientClass()
        {
            return TCPConnect;
        }
        /// <summary>
        /// Registers an unconnected client for the config; nothing is opened until Connect.
        /// </summary>
        public ITCPClientModel setClientwithConfig(IConfigConnection _config)
        {
            return setNewClient(_config, null);
        }
        public List<ITCPClientModel> setClientwithConfig(List<IConfigConnection> _config)
        {
            List<ITCPClientModel> models = new List<ITCPClientModel>();
            _config.ForEach(m =>
            {
                models.Add(setNewClient(m, null));
            });
            return models;
        }
        public ITCPClientModel setClientwithClient(TcpClient client, newMessageFunc messageFunc)
        {
            ITCPClientModel _tcpClient = setNewClient(null, client);
            // The config comes from the peer's remote endpoint and is always marked Text; if
            // RemoteEndPoint is not an IPEndPoint, setConfig returns null.
            IConfigConnection _config = ConfigTCP.setConfig(client.Client.RemoteEndPoint, eventType.Client, ConnectionType.Text);
            _tcpClient.clientMessage += new Action<object, IClientEvent>(messageFunc);
            _tcpClient.config = _config;
            // Reading starts at once because the socket is already connected; unlike
            // onClientConnected, no connection code is sent.
            getMessage(_tcpClient);
            return _tcpClient;
        }
        public List<ITCPClientModel> getClients()
        {
            List<ITCPClientModel> copy = new List<ITCPClientModel>();
            lock (clients) copy.AddRange(this.clients);
            return copy;
        }
        public ITCPClientModel getClient(IConfigConnection config)
        {
            // Works on a snapshot and compares ip as text, so the stored and the wanted address
            // strings must match exactly; returns null when no client matches.
            return getClients().FirstOrDefault(m => m.config.ConnectionType == config.ConnectionType && m.config.ip == config.ip && m.config.port == config.port);
        }
        public List<ITCPClientModel> getClient(Guid code)
        {
            lock (clients) return clients.Where(m => m.ConnectionCode == code).ToList();
        }
        public ITCPClientModel getConnectClient(Guid code, ConnectionType connectionType)
        {
            lock (clients) return clients.Where(m => m.config.ConnectionType == connectionType && m.ConnectionCode == code && m.isConnected).FirstOrDefault();
        }
        public ITCPClientModel getConnectClient(string ip,int port, ConnectionType connectionType)
        {
            lock (clients) return clients.Where(m => m.config.ConnectionType == connectionType && m.config.ip == ip && m.config.port == port && m.isConnected).FirstOrDefault();
        }

        public delegate void newMessageFunc(object sender, IClientEvent e);

        private void onClientConnected(ITCPClientModel client, newMessageFunc messageFunc)
        {
            // Runs from the BeginConnect callback. A fresh cancellation source replaces the one
            // from setNewClient before reading starts.
            client.cancellation = new CancellationTokenSource();
            client.clientMessage += new Action<object, IClientEvent>(messageFunc);
            getMessage(client);
            SendConnectionCode(client);
        }
        
        public async Task<bool> Connect(ITCPClientModel client,newMessageFunc messageFunc)
        {
            return await Task.Run(async () =>
            {
                bool res = false;
                try
                {
                    AsyncCallback callback = null;
                    callback = new AsyncCallback(result =>
                    {
                        // The callback also fires when the connect fails; isConnected tells
                        // success from failure, so the reader only starts on a live socket.
                        if (result.IsCompleted && client.isConnected)
                        {
                            onClientConnected(client, messageFunc);
                        }
                    });
                    IAsyncResult asyncResult = client.tcpClient.BeginConnect(client.config.ip, client.config.port, callback, null);

                    // Polls every 250 ms while the connect is pending, for at most 22 waits. The
                    // wait that brings milliseconds to 5500 ends the loop, so a hanging connect
                    // gets about 5.5 s.
                    int milliseconds = 0,time=250;
                    while ((milliseconds < 5500) && !asyncResult.IsCompleted)
                    {
                        await Task.Delay(time);
                        milliseconds += time;
                    }
                    // A connect that is still pending or has failed leaves isConnected false.
                    // Closing the client ends the attempt, and EndConnect is only called while a
                    // socket object remains.
                    if (!client.isConnected)
                    {
                        res = false;
                        client.tcpClient.Close();
                        if (client.tcpClient.Client != null) client.tcpClient.EndConnect(asyncResult);
                    }
                    else
                    {
                        res = true;
                        // The callback that starts reading and sends the connection code runs
                        // apart from this task; the pause gives it time before success is
                        // reported.
                        await Task.Delay(200);
                    }
                    asyncResult = null;
                }
                catch (Exception exc)
                {
                    if (client != null) errorWriter.writeError(exc, client);
                    res = false;
                }
                // Any failed or timed-out client, including one whose connect threw, is taken out
                // of the registry.
                if (!res) removeClient(client);
                return res;
            });
        }
        /// <summary>
        /// Cancels the reader and closes the socket but keeps the model in the registry; it returns
        /// false in every case.
        /// </summary>
        public bool Disconnect(ITCPClientModel client)
        {
            if (client == null) return false;
            try
            {
                if(client.cancellation != null) client.cancellation.Cancel();
                client.tcpClient.Close();
            }
            catch (Exception e)
            {
                if (client != null) errorWriter.writeError(e, client);
            }
            return false;
        }
        public List<bool> ConnectAll(newMessageFunc messageFunc)
        {
            // Each connect is waited for (off this thread's context), backwards because a failed
            // one removes its client from the list.
            for (int i = clients.Count - 1; i >= 0; i--)
            {
                bool b = Task.Run(() => Connect(clients[i], messageFunc)).Result;
            }
            return clients.Select(m => m.isConnected).ToList();
        }
        public List<bool> DisconnectAll()
        {
            for (int i = 0; i < clients.Count; i++)
            {
                Disconnect(clients[i]);
            }
            // The disconnected models are dropped, so the returned list is always empty.
            clients = new List<ITCPClientModel>();
            return clients.Select(m => m.isConnected).ToList();
        }

        public void DisconnectAll(ConnectionType connectionType, TCPConnectionType connectType)
        {
            // Matches on both the payload kind in the config and the model's own connection type;
            // the models stay registered after they are closed.
            List<ITCPClientModel> matching = getClients().Where(m => m.config.ConnectionType == connectionType && m.ConnectionType == connectType).ToList();
            for (int i = 0; i < matching.Count; i++)
            {
                Disconnect(matching[i]);
            }
        }
        public void ResetCons()
        {
            // Drops every model without closing its socket.
            clients = new List<ITCPClientModel>();
        }
        public bool isClientFunctional(ITCPClientModel client)
        {
            // Reading the counter also clears it, so a second call returns true only if more data
            // moved since the first.
            if (client.lastBufferTransfer > 0) 
            {
                client.lastBufferTransfer = 0;
                return true;
            }
            return false;
        }
        public void CheckClient(ITCPClientModel tCPClient)
        {
            try
            {
                if (tCPClient.isConnected)
                {
                    // This method only ever raises sendState. For a Text client, calls one and
                    // three send a ConnectionCheck and calls two and four send nothing; the fifth
                    // call sees sendState 4 and disconnects. Other clients send nothing and are
                    // disconnected on that same fifth call.
                    if (tCPClient.sendState > 3) Disconnect(tCPClient);
                    else
                    {
                        tCPClient.sendState++;
                        if (tCPClient.config.ConnectionType == ConnectionType.Text)
                        {
                            if (tCPClient.sendState % 2 == 1)
                            {
                                var order = new OrderDataModel(OrderType.ConnectionCheck);
                                IdataModelCore core = order.ClassExporter.getDataModelByte(dataType.Log);
                                sendMessage(tCPClient, core);
                            }
                        }
                        else if (tCPClient.sendState > 4) Disconnect(tCPClient);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// As async void, this returns to the caller at the first delay. It retries the removal up
        /// to 100 times, 5 ms apart, and gives up without notice after that.
        /// </summary>
        public async void removeClient(ITCPClientModel client)
        {
            int errs = 0;
            while (errs < 100)
            {
                try
                {
                    lock (clients) clients.Remove(client);
                    break;
                }
                catch
                {
                    errs++;
                    await Task.Delay(5);
                }
            }
        }
        private ITCPClientModel setNewClient(IConfigConnection _config,TcpClient client)
        {
            // A TcpClient passed in, such as an accepted one, is wrapped as it is; otherwise a new
            // unconnected one is made. config may be null here, and setClientwithClient fills it
            // in afterwards.
            ITCPClientModel _tcpClient = new tcpClientModel()
            {
                cancellation =  new CancellationTokenSource(),
                config = _config,
                isRuning = false,
                Memory = TransferMemory.Empty,
                tcpClient = client == null ? new TcpClient(): client
            };
            lock (clients) this.clients.Add(_tcpClient);
            return _tcpClient;
        }

        public void SendConnectionCode(ITCPClientModel client)
        {
            // Any exception while building or sending is swallowed, so the caller gets no sign of
            // failure.
            try
            {
                OrderDataModel order = new OrderDataModel(OrderType.ConnectionInfo);
                // The order carries the payload kind as its integer value and the local port the
                // socket is bound to, and it is stamped with this instance's ConnectionCode.
                order.setData(OrderType.ConnectionType, ((int)client.config.ConnectionType).ToString());
                order.setData(OrderType.Port, ((IPEndPoint)client.tcpClient.Client.LocalEndPoint).Port.ToString());
                IdataModelCore dataModel = order.ClassExporter.getDataModelByte(dataType.Code);
                dataModel.Code = ConnectionCode;
                sendMessage(client, dataModel);
            }
            catch { }
        }

        public List<ITCPClientModel> getConnectionWithType(TCPConnectionType connectType)
        {
            // Filters on the model's TCPConnectionType, not on the config's ConnectionType.
            lock (clients) return clients.Where(m => m.ConnectionType == connectType).ToList();
        }
        public int countConnectionWithType(TCPConnectionType connectType)
        {
            lock (clients) return clients.Where(m => m.ConnectionType == connectType).Count();
        }
    }
}
