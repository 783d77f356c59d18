/*
 * Declares state shared by the TCP and UDP client models: a cancellation source, running and
 * connected flags, the current transfer kind and code, a config, a connection code, a numeric
 * sendState, and resetEvent.
 */
using CommunicationLib.Model;
using CommunicationLib.TCP;
using System;
using System.Net.Sockets;

namespace CommunicationLib.Parent
{
    public interface IClientModel : IError
    {
        System.Threading.CancellationTokenSource cancellation { get; set; }
        bool isRuning { get; set; }
        TransferType HaveTransfer { get; set; }
        Guid TransferCode { get; set; }
        IConfigConnection config { get; set; }
        bool isConnected { get; }
        Guid ConnectionCode { get; set; }
        int sendState { get; set; }
        void resetEvent();
    }
}
