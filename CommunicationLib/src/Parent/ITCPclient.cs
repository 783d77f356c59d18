/*
 * Declares the TCP client manager, which also carries IMessage and IClient. It builds client
 * models from configs or from an existing TcpClient and connects them with a message callback,
 * where Connect returns a Task of bool. It disconnects them one at a time, all at once, or by
 * connection and TCP type. Lookups go by config, Guid code, address and port, or
 * TCPConnectionType; getClient by Guid returns a list, while getConnectClient returns a single
 * model. CheckClient and isClientFunctional each take one client model.
 */
using CommunicationLib.Model;
using CommunicationLib.TCP;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
namespace CommunicationLib.Parent
{
    public interface ITCPclient : IClient, IMessage
    {
        int getCountClients();
        Task<bool> Connect(ITCPClientModel client, TCPclientConnect.newMessageFunc messageFunc);
        bool Disconnect(ITCPClientModel client);
        List<bool> ConnectAll(TCPclientConnect.newMessageFunc messageFunc);
        List<bool> DisconnectAll();
        void SendConnectionCode(ITCPClientModel client);
        void DisconnectAll(ConnectionType connectionType, TCPConnectionType connectType);
        void removeClient(ITCPClientModel client);
        ITCPClientModel setClientwithConfig(IConfigConnection _config);
        List<ITCPClientModel> setClientwithConfig(List<IConfigConnection> _config);
        List<ITCPClientModel> getClients();
        ITCPClientModel getClient(IConfigConnection config);
        ITCPClientModel getConnectClient(Guid code, ConnectionType connectionType);
        ITCPClientModel getConnectClient(string ip, int port, ConnectionType connectionType);
        List<ITCPClientModel> getClient(Guid code);
        ITCPClientModel setClientwithClient(TcpClient client, TCPclientConnect.newMessageFunc messageFunc);
        void CheckClient(ITCPClientModel tCPClient);
        List<ITCPClientModel> getConnectionWithType(TCPConnectionType connectType);
        int countConnectionWithType(TCPConnectionType connectType);
        bool isClientFunctional(ITCPClientModel client);
    }

}
