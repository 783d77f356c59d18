using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.UDP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CommunicationLibNF.UDP
{
    /// <summary>
    /// UDP clients, each bound to a local port, with a receive loop per client.
    /// </summary>
    public class UDPConnection : IUDPClient
    {
        public delegate void newUDPMessageFunc(object sender, IUDPClientEvent e);
        /// <summary>
        /// There is a single instance, reached through getClientClass.
        /// </summary>
        private static IUDPClient UDPConnect { get; set; } = new UDPConnection();
        public static IUDPClient getClientClass()
        {
            return UDPConnect;
        }
        private UDPConnection() { }

        private List<IUDPclientModel> clients { get; set; } = new List<IUDPclientModel>();
        public Guid ConnectionCode { get; private set; } = GUIDMaker.make();
        public void setConnectionCode(Guid _ConnectionCode)
        {
            ConnectionCode = _ConnectionCode;
        }

        public IUDPclientModel setClientwithConfig(IConfigConnection _config, int LocalPort)
        {
            IUDPclientModel client = new UDPClientModel()
            {
                config = _config,
                cancellation = new CancellationTokenSource(),
                udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, LocalPort)),
                ConnectionCode = ConnectionCode
            };
            lock (clients) clients.Add(client);
            return client;
        }
        public List<IUDPclientModel> setClientwithConfig(List<IConfigConnection> _config, List<int> LocalPort)
        {
            // Ports are paired with configs by index. A shorter port list throws part-way, after
            // the earlier clients were added.
            return _config.Select((m, i) => setClientwithConfig(m, LocalPort[i])).ToList();
        }
        public void removeClient(IUDPclientModel client)
        {
            lock (clients) clients.Remove(client);
        }
        public List<IUDPclientModel> getClients()
        {
            lock (clients) return clients.ToList();
        }
        public List<IUDPclientModel> getClient(Guid code)
        {
            return getClients().Where(m => m.ConnectionCode == code).ToList();
        }
        public IUDPclientModel getClient(IConfigConnection config)
        {
            // This returns the first client of that ip, port and type, running or not.
            return getClients().FirstOrDefault(m => m.config.ip == config.ip && m.config.port == config.port && m.config.ConnectionType == config.ConnectionType);
        }
        public IUDPclientModel getConnectClient(Guid code, ConnectionType connectionType)
        {
            return getClients().FirstOrDefault(m => m.ConnectionCode == code && m.config.ConnectionType == connectionType && m.isRuning);
        }

        public bool Start(IUDPclientModel client, newUDPMessageFunc messageFunc, int NumberOfErrs, int timeOutReading)
        {
            // A running client is not started twice, so its handler is added only once per start.
            if (client == null || client.isRuning) return false;
            client.clientMessage += new Action<object, IUDPClientEvent>(messageFunc);
            client.isRuning = true;
            getMessage(client, NumberOfErrs, timeOutReading);
            return true;
        }
        public bool Stop(IUDPclientModel client)
        {
            if (client == null) return false;
            try
            {
                // isRuning is cleared before the close. The reader's failed Receive then ends its
                // loop instead of being reported.
                client.isRuning = false;
                client.cancellation?.Cancel();
                client.udpClient?.Close();
            }
            catch (Exception ex)
            {
                client.currentError = ex.Message;
            }
            // The handlers are dropped, so Start must be given one again.
            client.resetEvent();
            return true;
        }
        public List<bool> StartAll(newUDPMessageFunc messageFunc, int NumberOfErrs, int timeOutReading)
        {
            return getClients().Select(m => Start(m, messageFunc, NumberOfErrs, timeOutReading)).ToList();
        }
        public List<bool> StopAll()
        {
            return getClients().Select(m => Stop(m)).ToList();
        }

        /// <summary>
        /// Raises each datagram, an empty array for each read that times out or fails, and null
        /// once NumberOfErrs such reads came in a row; then the loop ends.
        /// </summary>
        public void getMessage(IUDPclientModel client, int NumberOfErrs, int timeOutReading)
        {
            // The timeout is in milliseconds. 0 or -1 waits forever, so only reads that fail for
            // other causes count as errors.
            client.udpClient.Client.ReceiveTimeout = timeOutReading;
            Task.Run(() =>
            {
                int errs = 0;
                while (client.isRuning && !client.cancellation.IsCancellationRequested)
                {
                    byte[] data;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        data = client.udpClient.Receive(ref from);
                        errs = 0;
                    }
                    catch (Exception ex)
                    {
                        if (!client.isRuning || client.cancellation.IsCancellationRequested) break;
                        client.currentError = ex.Message;
                        // With NumberOfErrs 3, two failed reads give empty arrays and the third
                        // gives null, which ends the loop. A datagram in between resets the count.
                        // A value of 1 or less makes the first failure null.
                        data = ++errs >= NumberOfErrs ? null : new byte[0];
                    }
                    try
                    {
                        // After a failed read, from is still Any:0.
                        client.invoke_clientMessage(data, UDPClientEvent.setEvent(ConfigUDP.setConfig(from, eventType.Client), client.config, client));
                    }
                    catch (Exception ex)
                    {
                        // A handler exception is only recorded, and the loop goes on.
                        client.currentError = ex.Message;
                    }
                    if (data == null) break;
                }
                client.isRuning = false;
            });
        }
        public void sendMessage(IUDPclientModel client, byte[] data)
        {
            // Sends go to the config's end point by default.
            sendMessage(client, data, client.config.EndPoint);
        }
        public void sendMessage(IUDPclientModel client, byte[] data, IPEndPoint endPoint)
        {
            try
            {
                // Send errors are only recorded in currentError and never thrown.
                client.udpClient.Send(data, data.Length, endPoint);
            }
            catch (Exception ex)
            {
                client.currentError = ex.Message;
            }
        }
    }
}
