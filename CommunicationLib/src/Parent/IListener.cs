/*
 * Declares a registry of listeners of type T that creates them from configs, starts each with a
 * callback for new clients, and stops or removes them. Single calls return a bool, and the All
 * variants return a list of bools.
 */
using System.Collections.Generic;
using CommunicationLib;
using CommunicationLib.TCP;
namespace CommunicationLib.Parent
{
    public interface IListener<T>
        where T : class
    {
        List<T> tCPListeners { get; set; }
        List<T> getAllListener();
        int getCountListeners();
        T setNewListener(IConfigConnection _config);
        List<T> setNewListener(List<IConfigConnection> _config);
        bool startListen(T Listener, TCPListener.newClientFunc clientFunc);
        bool stopListen(T Listener);
        List<bool> startListenAll(TCPListener.newClientFunc clientFunc);
        List<bool> stopListenAll();
        void removeListener(T Listener);

    }
}
