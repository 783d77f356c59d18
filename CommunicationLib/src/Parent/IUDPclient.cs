/*
 * Declares the UDP client manager, which also carries IUDPMessage and IClient. Client models are
 * built from configs paired with local ports, looked up by config or Guid code, and started with a
 * message callback, an error count and a read timeout. Start and Stop return a bool per client,
 * and the All variants return a list of bools.
 */
using CommunicationLib.Model;
using CommunicationLibNF.UDP;
using System;
using System.Collections.Generic;

namespace CommunicationLib.Parent
{
    public interface IUDPClient : IUDPMessage, IClient
    {
        IUDPclientModel setClientwithConfig(IConfigConnection _config, int LocalPort);
        List<IUDPclientModel> setClientwithConfig(List<IConfigConnection> _config, List<int> LocalPort);
        void removeClient(IUDPclientModel client);
        List<IUDPclientModel> getClients();
        List<IUDPclientModel> getClient(Guid code);
        IUDPclientModel getClient(IConfigConnection config);
        IUDPclientModel getConnectClient(Guid code, ConnectionType connectionType);
        bool Start(IUDPclientModel client, UDPConnection.newUDPMessageFunc messageFunc, int NumberOfErrs, int timeOutReading);
        bool Stop(IUDPclientModel client);
        List<bool> StartAll(UDPConnection.newUDPMessageFunc messageFunc, int NumberOfErrs, int timeOutReading);
        List<bool> StopAll();

    }
}
