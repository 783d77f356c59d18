/*
 * Declares one listener's state, made up of its config, listening flag and cancellation source,
 * plus a newClient event raised through invoke_newClient with a TcpClient.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace CommunicationLib.Parent
{
    public interface IListenerModel : IError
    {
        event Action<object, IEvent> newClient;
        IConfigConnection config { get; set; }
        bool isListen { get; set; }
        CancellationTokenSource cancellation { get; set; }
        void invoke_newClient(TcpClient client, IEvent _event);
        void resetEvent();

    }
}
