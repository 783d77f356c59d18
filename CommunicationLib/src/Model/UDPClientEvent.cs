/*
 * Event argument for a UDP client message, carrying the sender and receiver configurations and the
 * client it came through; it has no send methods.
 */
using CommunicationLib.Error;
using CommunicationLib.Message;
using CommunicationLib.Parent;

namespace CommunicationLib.Model
{
    public class UDPClientEvent : IUDPClientEvent
    {
        public IConfigConnection From { get; set; }
        public IConfigConnection Local { get; set; }
        public IUDPclientModel client { get; }

        public static UDPClientEvent setEvent(IConfigConnection sender, IConfigConnection receiver, IUDPclientModel client)
        {
            UDPClientEvent content = new UDPClientEvent(client);
            content.From = sender;
            content.Local = receiver;
            return content;

        }
        /// <summary>
        /// Private, so setEvent is the only way to build one; client stays read-only after this.
        /// </summary>
        private UDPClientEvent(IUDPclientModel _client)
        {
            this.client = _client;
        }
    }
}
