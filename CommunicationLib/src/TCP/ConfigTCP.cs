/*
 * Describes one TCP endpoint: its address, port, direction and payload kind. It can only be built
 * through the two static setConfig factories, which return null instead of throwing when the input
 * cannot become an IPEndPoint.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System.Net;

namespace CommunicationLib.TCP
{
    public class ConfigTCP : IConfigConnection
    {
        public string ip { get; private set; }
        public int port { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public eventType type { get; private set; }
        public ConnectionType ConnectionType { get; set; }
        /// <summary>
        /// The ip text is kept exactly as passed, while EndPoint uses the parsed address; an
        /// unparseable string gives null rather than an exception.
        /// </summary>
        public static IConfigConnection setConfig(string ip, int port, eventType _type = eventType.Listener , ConnectionType _connectionType = ConnectionType.Text)
        {
            try
            {
                IPAddress addr = parse_ip(ip);
                if (addr == null) return null;
                return new ConfigTCP(ip, port, addr,_type,_connectionType);
            }
            catch { }
            return null;
        }
        public static IConfigConnection setConfig(EndPoint end, eventType _type = eventType.Listener, ConnectionType _connectionType = ConnectionType.Text)
        {
            try
            {
                // A non-IP EndPoint makes this cast throw, and the catch turns that into null. ip
                // keeps the address text as given, while EndPoint gets its IPv4-mapped form.
                IPEndPoint point = (IPEndPoint)end;
                IPAddress addr = point.Address.MapToIPv4();
                return new ConfigTCP(point.Address.ToString(), point.Port, addr, _type, _connectionType);
            }
            catch { }
            return null;
        }
        private static IPAddress parse_ip(string ip)
        {
            IPAddress addr = null;
            bool res = IPAddress.TryParse(ip, out addr);
            if (!res) return null;
            return addr;
        }
        public void changeEndPoint(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
            port = endPoint.Port;
            ip = endPoint.Address.MapToIPv4().ToString();
        }

        private ConfigTCP(string ip, int port,IPAddress address, eventType _type, ConnectionType _connectionType)
        {
            this.ip = ip;
            this.port = port;
            type = _type;
            ConnectionType = _connectionType;
            EndPoint = new IPEndPoint(address, port);
        }
    }
}
