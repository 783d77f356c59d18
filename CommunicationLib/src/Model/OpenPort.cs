/*
 * Picks a random port number that no active TCP or UDP listener on this machine is using.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace CommunicationLib.Model
{
    public class OpenPort
    {
        public int findOpenPort(bool tcp)
        {
            int port;


            Random rnd = new Random();

            while (true)
            {
                // Next(9999) gives 0 through 9998, so only ports below 9999 are tried, and the
                // loop retries with no attempt limit until one is free.
                port = rnd.Next(9999);
                bool res;
                if (tcp)
                    res = isPortFreeTCP(port);
                else
                    res = isPortFreeUDP(port);


                if (res == true)
                {
                    break;
                }
                else
                {
                    continue;
                }
            }
            return port;

        }
        public bool isPortFreeTCP(int port)
        {
            // Only listening sockets are checked, so a port held by an outgoing connection still
            // counts as free.
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(p => p.Port == port);
        }

        public bool isPortFreeUDP(int port)
        {
            return !IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(p => p.Port == port);
        }
    }
}
