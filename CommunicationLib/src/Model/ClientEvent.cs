/*
 * Wraps a TCP client with the sending and receiving connection configurations, so an event handler
 * can read who sent and reply through the inherited send methods.
 */
using CommunicationLib.Error;
using CommunicationLib.Message;
using CommunicationLib.Parent;

namespace CommunicationLib.Model
{
    public class ClientEvent : MessageSendforEvent, IClientEvent
    {

        public IConfigConnection From { get; set; }
        public IConfigConnection Local { get; set; }


        public static ClientEvent setEvent(IConfigConnection sender, IConfigConnection receiver, ITCPClientModel client, IErrorWriter _errorWriter)
        {
            ClientEvent content = new ClientEvent(_errorWriter, client);
            content.From = sender;
            content.Local = receiver;
            return content;

        }
        /// <summary>
        /// Private, so setEvent is the only way to build one; it stores the client that the
        /// inherited send methods use.
        /// </summary>
        private ClientEvent(IErrorWriter _errorWriter, ITCPClientModel _client)
        {
            this.errorWriter = _errorWriter;
            this.client = _client;
        }
    }
}
