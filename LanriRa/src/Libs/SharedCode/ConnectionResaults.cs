/*
 * Turns service messages and socket callbacks into C# events through one shared instance.
 * MessagingCenter messages "Sub", "ListenTCPres" and "NewClient" are caught by the subscriptions
 * that SetupSubs installs, while ClientResa, NewMes and LogFileUpda are called directly by
 * ConnectionSetup and raise the matching events. SetupSubs has to run before any "Sub" answer can
 * reach a caller's action. Stop and StopWorking clear event handlers, so subscribers such as
 * ClientConnect add theirs again on each attempt.
 */
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using System;
using Xamarin.Forms;
namespace LanriRa.Libs.SharedCode
{
    /// <summary>
    /// Shared event hub between the background service, which talks over MessagingCenter, and the
    /// client and server code.
    /// </summary>
    public class ConnectionResaults
    {
        private ConnectionResaults() { }
        // singelton
        public static ConnectionResaults getClass()
        {
            return _connectionResaults;
        }
    
        private static ConnectionResaults _connectionResaults { get; set; } = new ConnectionResaults();
        /// <summary>
        /// ListenerResault and NewClientResault are fed from MessagingCenter; ClientResault,
        /// NewMessageResault and LogFileUpdateResault are raised by direct calls from the socket
        /// code.
        /// </summary>
        public event Action<IListener<ITCPListenerModel>, bool> ListenerResault;
        public event Action<ITCPclient, bool> ClientResault;
        public event Action<ITCPClientModel> NewClientResault;
        public event Action<IClientEvent, IdataModelCore> NewMessageResault;
        public event Action<ITCPClientModel, IlogFileModel<OrderDataModel>> LogFileUpdateResault;
        /// <summary>
        /// Gates the subscription in SetupSubs; Stop does not reset it, so after a Stop the
        /// MessagingCenter subscriptions remain while the events are empty.
        /// </summary>
        public bool isRunning { get; set; }
        /// <summary>
        /// Subscribes to the service messages only once per process; asking the service to run is
        /// sent on every call.
        /// </summary>
        public void SetupSubs(Action ServiceResault,bool run = true, bool Listener = true)
        {
            if (!isRunning)
            {
                isRunning = true;
                // The action is captured once here, so later SetupSubs calls that pass a different
                // action still trigger the first one on "Sub".
                ServiceSubsRes(ServiceResault);
                ListenerRes();
                NewClient();
            }
            if (run)
                RunService(true, Listener);
        }
        /// <summary>
        /// With service true, sockets, listeners and the UDP client are closed and every event is
        /// cleared; otherwise only a STOP request for the listener or the client goes to the
        /// service.
        /// </summary>
        public void StopWorking(bool Listener,bool service = false)
        {
            // Clears only the message handlers; the client and listener result subscribers stay in
            // place unless the service is stopped too.
            NewMessageResault = null;
            if (service)
            {
                TCPclientConnect.getClientClass().DisconnectAll();
                TCPListener.getListenerClass().stopListenAll();
                UDPServise.getClass().StopClient();

                Stop();
            }
            else
            RunService(false,Listener);
        }
        public void resetServerEvent()
        {
            NewClientResault = null;
            NewMessageResault = null;
        }
        /// <summary>
        /// Handlers cleared here must be added again; for example, ClientConnect.SetupAnswer adds a
        /// fresh ClientResault handler on each connect attempt.
        /// </summary>
        public void Stop() {
            ListenerResault = null;
            ClientResault = null;
            NewClientResault = null;
            NewMessageResault = null;
            LogFileUpdateResault = null;
        }
        /// <summary>
        /// The message text picks the service action: listener or client, run or stop.
        /// </summary>
        private void RunService(bool run = true, bool Listener = true)
        {
             if (Listener)
            {
                if (run)
                    MessagingCenter.Send("RUNListener", "ServiceFunc");
                else
                    MessagingCenter.Send("STOPListener", "ServiceFunc");
            }
            else
            {
                if (run)
                    MessagingCenter.Send("RUNClient", "ServiceFunc");
                else
                    MessagingCenter.Send("STOPClient", "ServiceFunc");
            }
        }
        private void ServiceSubsRes(Action action)
        {
            try
            {
                // Removing first keeps a repeated call from registering a second "Sub" handler
                // under the same subscriber.
                MessagingCenter.Unsubscribe<string>(_connectionResaults, "Sub");
            }
            catch { }
            MessagingCenter.Subscribe<string>(_connectionResaults, "Sub", (value) =>
            {
                // Any value other than "true", or no action, drops every subscriber.
                if (value == "true" && action !=null)
                {
                action();
                }
                else {
                    Stop();
                }
            });         
        }
        private void ListenerRes()
        { 
            MessagingCenter.Unsubscribe<IListener<ITCPListenerModel>,bool>(_connectionResaults, "ListenTCPres");
                MessagingCenter.Subscribe<IListener<ITCPListenerModel>,bool>(_connectionResaults, "ListenTCPres", (value,res) =>
            {
                ListenerResault?.Invoke(value,res);
            });         
        }
        /// <summary>
        /// ConnectionSetup.ClientFunction calls this after every connect attempt, passing false on
        /// failure.
        /// </summary>
        public void ClientResa(ITCPclient value, bool res)
        {
            ClientResault?.Invoke(value, res);
        }
        private void NewClient()
        {
            try {
                MessagingCenter.Unsubscribe<ITCPClientModel>(_connectionResaults, "NewClient");
            }catch { }
                MessagingCenter.Subscribe<ITCPClientModel>(_connectionResaults, "NewClient", (value) =>
                {
                    NewClientResault?.Invoke(value);
                });      
        }
        public void NewMes(IClientEvent sender,IdataModelCore data)
        {
            // The data can be null; ClientConnect.checkConnection reads that as a dropped link.
            NewMessageResault?.Invoke(sender,data);
        }
        /// <summary>
        /// Delivery updates skip the event list and go straight to the client-side delivery
        /// handler.
        /// </summary>
        public void LogUpda(ITCPClientModel sender, ILogModel<OrderDataModel> data)
        {
            MessageProccess.MessageDelieveryClient(sender,data);
        }
        public void LogFileUpda(ITCPClientModel sender, IlogFileModel<OrderDataModel> data)
        {
            LogFileUpdateResault?.Invoke(sender, data);
        }
    }
}
