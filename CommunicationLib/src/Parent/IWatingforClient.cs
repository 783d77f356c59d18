/*
 * Declares a wait that takes a TCP listener model and an IErrorWriter.
 */
using CommunicationLib.Error;

namespace CommunicationLib.Parent
{
    public interface IWatingforClient
    {
        void waitingForClient(ITCPListenerModel _tcpListener, IErrorWriter errorWriter);
    }
}
