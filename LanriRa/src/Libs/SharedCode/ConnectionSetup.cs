/*
 * Opens the TCP and UDP sockets and routes their traffic through one shared instance. SubCommand
 * answers the "Sub" request that ConnectionResaults waits on, and UnsubCommand tears everything
 * down and sends "false". ListenFunction starts a TCP listener plus a UDP server, and
 * ClientFunction opens a TCP client; each reports its outcome through MessagingCenter or
 * ConnectionResaults. The isListener flag, set by whichever of the two last succeeded, decides
 * whether log events and UDP packets are handled as a server that relays between callers or as a
 * client that plays audio and tracks call state. Incoming TCP data goes first to MessageProccess
 * and then, as an event, to ConnectionResaults.NewMes.
 */
using CommunicationLib.Log;
using CommunicationLib.LogChecker;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs.CallLog;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace LanriRa.Libs.SharedCode
{
    /// <summary>
    /// Sets up listener or client sockets and the UDP call channel, and sends incoming data to the
    /// message and call handlers.
    /// </summary>
    public class ConnectionSetup
    {
        public static ConnectionSetup getClass()
        {
            return _connectionSetup;
        }
        private static ConnectionSetup _connectionSetup { get; set; } = new ConnectionSetup();
        /// <summary>
        /// Set to true by a successful ListenFunction and to false by a successful ClientFunction;
        /// the most recent success picks the branch in the log and UDP handlers.
        /// </summary>
        public bool isListener { get; private set; }=false;
        /// <summary>
        /// Client-side call state: NoAnswer when the UDP link ends, Ongoing on audio, and Waiting
        /// on keep-alives during a call.
        /// </summary>
        public AnswerType answerType = AnswerType.NoAnswer;
        /// <summary>
        /// Counts empty UDP packets received during a call since the last audio or mute packet.
        /// </summary>
        private int errNum = 0;
        public ConnectionSetup(){ }
        public void SubCommand(bool Listener)
        {
            LogChecker.getClass().Run(500, 5);
            ILog log = CommunicationLib.Log.Log.Getlogclass();
            // Log handlers are attached only when none exist, so repeated subscriptions do not
            // double delivery reports.
            if (log.Event.IsEventNull())
            {                
                SetupLogEvents();
            }
                // Sending "true" on "Sub" runs the action that ConnectionResaults.SetupSubs
                // stored, such as ClientConnect.ServiceIsRunning, which opens the socket.
                MessagingCenter.Send("true", "Sub");
        }
        public void UnsubCommand(bool callRes = true)
        {
            
            // Sockets and UDP are closed before any ongoing call is ended, and the log archive is
            // cleared last.
            TCPclientConnect.getClientClass().DisconnectAll();
            TCPListener.getListenerClass().stopListenAll();
            UDPServise.getClass().StopClient();
            CallFunctions callFunctions = CallFunctions.GetClass();
            if (callFunctions.OnCall)
                callFunctions.EndCall(ClientConnect.getClass(), callFunctions.CallingCode, callFunctions.CalledUserId, callFunctions.CallerUserId);

            ILog log = CommunicationLib.Log.Log.Getlogclass();
            log.setDBArchive(null);
            try
            {
                // On "false", ConnectionResaults drops all its event subscribers; with callRes
                // false, they stay.
                if (callRes)
                    MessagingCenter.Send("false", "Sub");
            }catch { }
        }

        private void unSub()
        {

        }
        /// <summary>
        /// Any running UDP client is stopped first, because UDPServise is one shared instance. The
        /// method returns true only when both creating and starting the client succeed, and only
        /// then is udpNewMessage attached.
        /// </summary>
        public bool SetupUDP(string ip, int port, eventType type, int LocalPort, int numberOfErrs, int timeoutRecieve)
        {
            var udpServise = UDPServise.getClass();
            if (udpServise.isRunning)
                udpServise.StopClient();

            if (udpServise.newClient(ip, port, type, LocalPort) != null)
            {
                if (udpServise.startClient(numberOfErrs, timeoutRecieve))
                {
                       udpServise.newMessage = udpNewMessage;
                           
                    return true;
                }
            }
            return false;
        }
        public void ListenFunction(IConfigConnection value, bool connect)
        {
            IListener<ITCPListenerModel> listen = TCPListener.getListenerClass();
            bool run = false;
            if (connect)
            {
                var configModel = listen.setNewListener(value);
                run = listen.startListen(configModel, NewClient);
                if (run)
                {
                    // Server UDP shares the TCP port; if UDP fails, the TCP listener is stopped so
                    // the server is never left half running.
                    run = SetupUDP(value.ip, value.port, eventType.Listener, value.port, 10100, 0);
                    if (run)
                    {
                        isListener = true;
                        StateApp.AppJob = $"LanriRa: Server {value.ip}:{value.port}";
                        MessagingCenter.Send("Server is running!", "Service", false);
                    }
                    else
                        listen.stopListenAll();

                }
            }
            else
                listen.stopListenAll();
            // Always reports the outcome, including false after a stop or a failure.
            MessagingCenter.Send(listen, "ListenTCPres",run);
        }
        /// <summary>
        /// Because this is async void, callers get the outcome only through ClientResa, which
        /// ClientConnect.SetupAnswer consumes with a one-shot handler.
        /// </summary>
        public async void ClientFunction(IConfigConnection value, bool Connect)
        {
             ITCPclient client = TCPclientConnect.getClientClass();
            bool res = false;
            if (Connect)
            {
                
                ITCPClientModel newClient = client.setClientwithConfig(value);
                // NewMessage becomes the handler for every message arriving on this client.
                res =await client.Connect(newClient, NewMessage);
                if (res)
                {
                    isListener = false;
                    
                }
            }
            
            // Reports even when Connect is false, as a failed attempt.
            ConnectionResaults.getClass().ClientResa(client, res);
        }
      
        /// <summary>
        /// IsEventNull is checked again here, so a direct call does not attach the handlers twice.
        /// </summary>
        private  void SetupLogEvents()
        {
            ILog log = CommunicationLib.Log.Log.Getlogclass();
            if (log.Event.IsEventNull())
            {
                log.Event.LogFileUpdate += Event_LogFileUpdate;
                log.Event.LogUpdate += Event_LogUpdate;
            }
        }
        /// <summary>
        /// A server posts delivery status for entries that are not canceled; a client passes every
        /// entry to ConnectionResaults.LogUpda.
        /// </summary>
        private  void Event_LogUpdate(object sender, ILogModel<OrderDataModel> e)
        {
            if (sender != null && e != null)
            {
               ITCPClientModel myclient  = ((ITCPClientModel)sender);
                if (isListener)
                {
                    if (e.State != LogState.Canceled)
                    {
                        MessageProccess.MessageDelieveryServer(e, myclient);
                    }
                }
                else
                    ConnectionResaults.getClass().LogUpda(myclient, e);
            }
        }
        private void Event_LogFileUpdate(object sender, IlogFileModel<OrderDataModel> e)
        {
            if (sender != null && e != null)
            {
                ITCPClientModel myclient = ((ITCPClientModel)sender);
                // The server does not post file notices itself, but subscribers are told either
                // way.
                if (!isListener)              
                   MessageProccess.FileLogNoties(e, myclient);
                

                ConnectionResaults.getClass().LogFileUpda(myclient, e);
            }
        }
        /// <summary>
        /// The accepted TcpClient is wrapped with NewMessageServer as its handler, then announced
        /// on "NewClient", which ConnectionResaults raises as NewClientResault.
        /// </summary>
        private void NewClient(object sender, IEvent e)
        {
            if (sender != null)
            {
                ITCPclient tcpClients = TCPclientConnect.getClientClass();
                ITCPClientModel netClient = tcpClients.setClientwithClient((System.Net.Sockets.TcpClient)sender, NewMessageServer);
                MessagingCenter.Send(netClient, "NewClient");
            }
        }
        /// <summary>
        /// A null sender leaves data null, but it is still forwarded for Text connections so
        /// subscribers can see the drop.
        /// </summary>
        public void NewMessage(object sender, IClientEvent e)
        {
            IdataModelCore data = null;
            if (sender != null)
            {
                 data = (IdataModelCore)sender;
                MessageProccess.ClientMes(data, e.client);
            }
            if (e.client.config.ConnectionType == ConnectionType.Text)
            {
                ConnectionResaults.getClass().NewMes(e, data);
            }
        }
        /// <summary>
        /// Only the last-seen update is limited to Text connections; NewMes is raised for every
        /// connection type, unlike in NewMessage.
        /// </summary>
        private void NewMessageServer(object sender, IClientEvent e)
        {
            IdataModelCore data = null;
            if (sender != null)
            {
                data = (IdataModelCore)sender;
                MessageProccess.ServerMes(data, e.client);
            }           
           if (e.client.config.ConnectionType == ConnectionType.Text)
                new Person().updateLastSeenPerson(e.client.ConnectionCode);

                ConnectionResaults.getClass().NewMes(e, data);
        }
        /// <summary>
        /// Client-side packet sizes: null means the UDP link ended; more than 6 bytes is audio; 0
        /// is a keep-alive; 6 bytes ending in 124 marks the peer as muted.
        /// </summary>
        void udpNewMessage(byte[] data,IUDPClientEvent e)
        {
            try
            {
                var udpServise = UDPServise.getClass();
            
                // A server only relays: null and empty packets are ignored.
                if (isListener)
                {
                    if (data != null)
                        if (data.Length != 0)
                        RoutingAndSendServerToClient(udpServise, e, data);
                }
                else
                {
                    if (data == null)
                    {
                        CallFunctions callFunctions = CallFunctions.GetClass();
                        errNum = 0;
                        if (callFunctions.OnCall)
                        {
                            answerType = AnswerType.NoAnswer;
                        CallFunctions.GetClass().EndCall(ClientConnect.getClass(),callFunctions.CallingCode, callFunctions.CalledUserId, callFunctions.CallerUserId,false);
                        }

                     }
                    else if (data.Length > 6)
                    {
                        answerType = AnswerType.Ongoing;
                        StateApp.UserMuteState = false;
                        errNum = 0;
                        MessagingCenter.Send(data, "addSound");
                    }
                    else if (data.Length == 0)
                    {
                        // An empty packet outside a call shuts the UDP client down.
                        if (!CallFunctions.GetClass().OnCall)
                        {
                            if (udpServise.isRunning)
                                udpServise.StopClient();
                        }
                        else
                        {
                            answerType=AnswerType.Waiting;
                            // After more than 3 empty packets during a call the connecting tone
                            // plays; the counter resets on any audio or mute packet.
                            if(errNum>3)
                            MessagingCenter.Send("Connecting.mp3", "PlayCall", false);
                            errNum++;
                            return;
                        }
                        
                    }
                    else if (data.Length == 6)
                    {
                        if (data[5] == 124)
                        {
                            StateApp.UserMuteState = true;
                            errNum = 0;
                            // An empty buffer tells the player to output nothing while the peer is
                            // muted.
                            MessagingCenter.Send(new byte[0], "addSound");
                        }
                    }
                }
            }catch { }
        }
        private void RoutingAndSendServerToClient(UDPServise con,IUDPClientEvent e, byte[] data)
        {
            // Stays false for senders that are already routed, so their packets are forwarded
            // unchanged.
            bool hasPortPrefix=false;
            var router = CallRouting.getClass();
            // An unknown sender's first 5 bytes are read as ASCII digits giving a local port, e.g.
            // "40123" then audio; the prefix is stripped before forwarding.
            var client = router.findRoutDic(e.From.EndPoint);
            if (client == null)
            {
                // A packet shorter than 5 bytes throws here and is dropped by the catch in
                // udpNewMessage.
                var userPortIn = new char[] { (char)data[0], (char)data[1], (char)data[2], (char)data[3], (char)data[4] };
                int localPort = -1;
                hasPortPrefix = int.TryParse(new string(userPortIn), out localPort);
                // Packets from an unknown sender without a numeric prefix are dropped.
                if (!hasPortPrefix)
                    return;
                // The route is matched on both the endpoint and the port taken from the prefix.
                client = router.findRoutDicWithLocalPort(e.From.EndPoint, localPort);
                
            }

            if (client != null)
            {
                if (hasPortPrefix)
                {                 
                    // For example, a 105-byte packet with a port prefix becomes 100 bytes of
                    // audio.
                    var audio = new byte[data.Length-5];
                    Array.Copy(data, 5, audio, 0, audio.Length);
                    data = audio;
                }

                con.sendData(data, client, false);
            }
        }
    }
}
