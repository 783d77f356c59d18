/*
 * Describes one UDP endpoint the way ConfigTCP does, defaulting to Byte payloads. The string
 * factory also stores its result in a static field that getConfig returns, so the last successful
 * call wins for every caller. The EndPoint factory neither stores its result nor catches errors.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;
using System.Net;

namespace CommunicationLib.UDP
{
    public class ConfigUDP : IConfigConnection
    {
        public string ip { get; private set; }
        public int port { get; private set; }
        public IPEndPoint EndPoint { get; private set; }
        public eventType type { get; private set; }
        public ConnectionType ConnectionType { get; set; }
        private static IConfigConnection config { get; set; }

        public static IConfigConnection setConfig(string ip,int port,eventType _type = eventType.Listener,ConnectionType _connectionType = ConnectionType.Byte)
        {
            IPAddress addr = parse_ip(ip);
            // An unparseable address returns null and leaves the stored config unchanged.
            if (addr == null) return null;
            config = new ConfigUDP(ip, port, addr, _type, _connectionType);
            return getConfig();
        }
        public static IConfigConnection setConfig(EndPoint end, eventType _type = eventType.Listener, ConnectionType _connectionType = ConnectionType.Byte)
        {
            // A non-IP EndPoint makes this cast throw to the caller. ip keeps the address text as
            // given, while EndPoint uses its IPv4-mapped form.
            IPEndPoint point = (IPEndPoint)end;
            IPAddress addr = point.Address.MapToIPv4();
            return new ConfigUDP(point.Address.ToString(),point.Port,addr, _type, _connectionType);
        }
        public static IConfigConnection getConfig()
        {
            return config;
        }
        public void changeEndPoint(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
            port = endPoint.Port;
            ip = endPoint.Address.MapToIPv4().ToString();
        }
        private static IPAddress parse_ip(string ip)
        {
            IPAddress addr = null;
            bool res = IPAddress.TryParse(ip, out addr);
            if (!res) return null;
            return addr;
        }
        public void SetLocalPort(int port)
        {
            
        }
        private ConfigUDP(string ip, int port,IPAddress address, eventType _type, ConnectionType _connectionType)
        {
            this.ip = ip;
            this.port = port;
            this.type = _type;
            this.ConnectionType = _connectionType;
            EndPoint = new IPEndPoint(address, port);
        }
    }
}
