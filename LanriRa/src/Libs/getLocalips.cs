using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CommunicationLibNF.IPs
{
    public static class getLocalips
    {
        /// <summary>
        /// Read again on every access, so a refresh sees interfaces that came up since. Holds the
        /// IPv4 addresses of all interfaces, loopback (127.0.0.1) last so a LAN address comes
        /// first when there is one.
        /// </summary>
        public static List<IPAddress> ip
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .SelectMany(m => m.GetIPProperties().UnicastAddresses)
                    .Select(m => m.Address)
                    .Where(m => m.AddressFamily == AddressFamily.InterNetwork)
                    .Distinct()
                    .OrderBy(m => IPAddress.IsLoopback(m))
                    .ToList();
            }
        }
    }
}
