using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.UDP;
using CommunicationLibNF.UDP;
using System;
using System.Net;
using System.Text;

namespace LanriRa.Libs.SharedCode
{
    /// <summary>
    /// The call channel: one UDP client of the library at a time. The server's client listens on
    /// the TCP port and relays audio; a client's client sends its audio to the server.
    /// </summary>
    public class UDPServise
    {
        private UDPServise() { }
        private static UDPServise udpServise { get; set; } = new UDPServise();
        // singelton
        public static UDPServise getClass()
        {
            return udpServise;
        }

        private IUDPclientModel client = null;
        /// <summary>
        /// Gets each received packet: the data, an empty array for a read that timed out, or null
        /// once the library gave up reading.
        /// </summary>
        public Action<byte[], IUDPClientEvent> newMessage = null;
        public bool isRunning { get { return client != null && client.isRuning; } }

        /// <summary>
        /// Binds LocalPort and sends to ip:port by default. Returns null when the ip cannot be
        /// parsed or the port cannot be bound.
        /// </summary>
        public IUDPclientModel newClient(string ip, int port, eventType type, int LocalPort)
        {
            var config = ConfigUDP.setConfig(ip, port, type);
            if (config == null)
                return null;
            try
            {
                client = UDPConnection.getClientClass().setClientwithConfig(config, LocalPort);
            }
            catch
            {
                client = null;
            }
            return client;
        }
        public bool startClient(int numberOfErrs, int timeoutRecieve)
        {
            return UDPConnection.getClientClass().Start(client, udpMessage, numberOfErrs, timeoutRecieve);
        }
        public void StopClient()
        {
            if (client != null)
            {
                UDPConnection.getClientClass().Stop(client);
                client = null;
            }
        }
        /// <summary>
        /// newMessage is read on each packet, so it can be set after the client has started.
        /// </summary>
        private void udpMessage(object sender, IUDPClientEvent e)
        {
            newMessage?.Invoke((byte[])sender, e);
        }
        /// <summary>
        /// With sendLocalPort the local port goes first as 5 ASCII digits, e.g. "08080", so the
        /// server can tell which user the packet comes from.
        /// </summary>
        public void sendData(byte[] data, IPEndPoint endPoint, bool sendLocalPort)
        {
            var c = client;
            if (c == null)
                return;
            if (sendLocalPort)
            {
                int port = ((IPEndPoint)c.udpClient.Client.LocalEndPoint).Port;
                var prefix = Encoding.ASCII.GetBytes(port.ToString("D5"));
                var prefixed = new byte[prefix.Length + data.Length];
                Array.Copy(prefix, 0, prefixed, 0, prefix.Length);
                Array.Copy(data, 0, prefixed, prefix.Length, data.Length);
                data = prefixed;
            }
            UDPConnection.getClientClass().sendMessage(c, data, endPoint);
        }
        /// <summary>
        /// Sends to the endpoint the client was made with, the server.
        /// </summary>
        public void sendData(byte[] data, bool sendLocalPort)
        {
            var c = client;
            if (c == null)
                return;
            sendData(data, c.config.EndPoint, sendLocalPort);
        }
    }
}
