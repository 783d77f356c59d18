/*
 * Keeps one client-side TCP link to a server and drives its handshake. Connect stores the config
 * and callback, then a subscription on the shared ConnectionResaults runs ServiceIsRunning, which
 * hooks a one-shot answer handler, arms a timeout and opens the client connection. On success that
 * handler sends an Order, and ConnectionResault completes the handshake when the server answers
 * "T". Failures and timeouts go through Stop, which either hands null to the caller's callback or
 * lets Connected start a reconnect thread. The fields config, CallBack, reConnect and the three
 * reminders are shared across these async paths.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.Libs.SharedCode
{
    public class ClientConnect
    {
        /// <summary>
        /// The private constructor means the static instance below is the only one.
        /// </summary>
        private ClientConnect() { }

        /// <summary>
        /// A null config means no connection is wanted; Connected and checkClientsandConnections
        /// skip reconnecting while it is null.
        /// </summary>
        private IConfigConnection config;
        private Action<IOrderModelReturn> CallBack = null;
        private Action ConnectionCheck = null;
        private ConnectionResaults cr = ConnectionResaults.getClass();
        /// <summary>
        /// While set, this marks a pending reconnect: Connected will not start another, and Restart
        /// waits until it is cleared.
        /// </summary>
        private Thread reConnect = null;

        public bool IsConnected { get { return isConnected(); } }
        private Remeinder answerRemeinder = new Remeinder();
        private Remeinder connectRemeinder = new Remeinder();
        private Remeinder checkRemeinder = new Remeinder();
        /// <summary>
        /// When false, Connect sets no connect timeout, a failed connect does not stop, and the
        /// periodic check returns at once.
        /// </summary>
        private bool looping = true;
        public bool isRunning { get { return checkRemeinder.isWaiting; } }
        private int tries = 0;
        public LastPage lastPage = null;

        private static ClientConnect clientConnect { get; set; } = new ClientConnect();
        /// <summary>
        /// Only re-arms the check after it was cancelled, so repeated Connect calls do not stack
        /// handlers on it.
        /// </summary>
        private void CheckNumberOfConnection()
        {
            if (checkRemeinder.isCanceled)
            {
                checkRemeinder.remeind += checkClientsandConnections;
                checkRemeinder.setRemeinder(3700, false);
            }
        }
        // singelton
        public static ClientConnect getClass()
        {
            return clientConnect;
        }
        // Connecting To Server
        public void Connect(string ip, int port, Action<IOrderModelReturn> _CallBack, ConnectionType connectionType, bool loop = true)
        {
            StateApp.AppJob = "LanriRa: Client Connecting...";
            // An empty ip, a null ip or port 0 leaves state unchanged apart from the status text.
            if (ip != null && port != 0 && ip != "")
            {
            
                CheckNumberOfConnection();
                config = ConfigTCP.setConfig(ip, port, eventType.Client, connectionType);
                if (config == null)
                    return;
                CallBack = _CallBack;
                looping = loop;
              
                // ServiceIsRunning is the step that actually opens the connection; config and
                // CallBack must be stored before it can run.
                cr.SetupSubs(ServiceIsRunning, true, false);
            }
          
        }
        // Disconnecting
        public void Disconnect(bool runStop = true, bool chCon = true, bool remLastPage = false)
        {
            try
            {
                if (remLastPage)
                {
                    // Ending a call and clearing lastPage only happen on a full sign-out, such as
                    // an Unauthorized answer.
                    var  callFunctions = CallFunctions.GetClass();
                if (callFunctions.OnCall)
                    callFunctions.EndCall(clientConnect, callFunctions.CallingCode, callFunctions.CalledUserId, callFunctions.CallerUserId);

                checkRemeinder.Cancellation();
                lastPage = null;
                }
                connectRemeinder.Cancellation();
                answerRemeinder.Cancellation();
                // Config and CallBack are cleared before Stop, so Stop falls through to Connected,
                // which returns because config is null; without this, a disconnect would schedule
                // a reconnect.
                config = null;
                CallBack = null;
                if (chCon)
                    ConnectionCheck = null;
                if (runStop)
                    Stop();
                if (reConnect != null)
                {
                    reConnect.Abort();
                    reConnect = null;
                }
                // Runs on every disconnect, so all client connections close even when runStop is
                // false.
                TCPclientConnect.getClientClass().DisconnectAll();
            }
            catch
            {
                reConnect = null;
            }
        }
        public async void Restart(bool nullCheckConnection = false)
        {
            try
            {
                // Copied first because Disconnect clears the field; if config was already null,
                // the Connect call below throws and the catch swallows it, so nothing reconnects.
                IConfigConnection Cconfig = config;
           
                Disconnect(true, nullCheckConnection);
                await Task.Delay(1200);
                while (reConnect != null)
                {
                    await Task.Delay(500);
                }
      
                // Reconnects with no callback, so a later failure goes to Connected and retries
                // instead of reporting to a caller.
                Connect(Cconfig.ip, Cconfig.port, null, Cconfig.ConnectionType);
            }
            catch { }
        }
        public void connectionCheck(Action action)
        {
            ConnectionCheck = action;
        }
        private async void ServiceIsRunning()
        {
            try
            {
                // Waits out any attempt whose timeout is still running, so two attempts never
                // overlap.
                while (connectRemeinder.isWaiting)
                {
                    await Task.Delay(100);
                }
                if (!clientConnect.IsConnected)
                {
                    // The answer handler must be subscribed before ClientFunction runs, or the
                    // result of this attempt could be missed.
                    SetupAnswer();
                    if (looping)
                    {
                        connectRemeinder.remeind += ResaltRemeinder;
                        // If no client result arrives within 6300 ms, ResaltRemeinder stops the
                        // attempt.
                        connectRemeinder.setRemeinder(6300);
                    }
                    ConnectionSetup.getClass().ClientFunction(config, true);
                }
            }
            catch { }
        }
        private void SetupAnswer()
        {
            // Declared as null first so the lambda can unsubscribe itself; each handler therefore
            // reacts to only one result.
            Action<ITCPclient, bool> resault = null;
            resault = async (Client, res) =>
            {
                connectRemeinder.Cancellation();
                cr.ClientResault -= resault;
                if (res)
                {
                    cr.NewMessageResault += checkConnection;

                    // Only the newest saved page counts; its user id is sent only when that page
                    // is "client", otherwise -1 means the Order carries no user.
                    LastPage lp = new LastPage().ReadList(0, 1).FirstOrDefault();
                    int userid = -1;
                    if (lp != null)
                        userid = lp.Page == "client" ? lp.userID : -1;
                    await Task.Delay(350);
                    IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.Order);
                    if (userid != -1)
                        order.setData(OrderType.userId, userid.ToString());
                    SendOrder(order);
                    answerRemeinder.remeind += ResaltRemeinder;
                    // The server then has 4050 ms to answer before ResaltRemeinder stops the link.
                    answerRemeinder.setRemeinder(4050);
                }
                else if (looping)
                {
                    // A failure while an answer is still awaited is ignored so that the answer
                    // timeout decides.
                    if (!answerRemeinder.isWaiting)
                    {
                        ThreadRelease(0);
                        Stop();
                    }
                }
            };
            cr.ClientResault += resault;
        }
        private async void ThreadRelease(int delay)
        {
            // A delay of 0 skips the wait.
            if (delay !=0)
            await Task.Delay(delay);
            try
            {
                if (reConnect != null)
                    if (reConnect.IsAlive)
                        reConnect.Abort();
            }
            catch { }
            // Cleared even when Abort throws, so Connected can start a new thread later.
            reConnect = null;
        }
        private void Stop()
        {
            answerRemeinder.Cancellation();
            cr.StopWorking(true);
            // A caller's callback gets null exactly once, and no automatic reconnect follows;
            // without a callback, Connected may retry.
            if (CallBack != null)
            {
                CallBack(null);
                CallBack = null;
            }
            else
                Connected(null);
        }
        private bool isConnected()
        {
            // Only the first connection of type Unknowen counts; with none, the client reports not
            // connected.
            var connection = TCPclientConnect.getClientClass().getConnectionWithType(TCPConnectionType.Unknowen).FirstOrDefault();
            if (connection == null)
                return false;
            else return connection.isConnected;
        }
        public void sendPassword(string pass)
        {
            var order = new OrderDataModel(OrderType.PassworSend);
            // lastPage must be set first, since its userID is read here.
            order.setData(OrderType.userId, lastPage.userID.ToString());
            order.setData(OrderType.Password, pass);
            SendOrder(order);
        }
        private async void Connected(ITCPclient client)
        {
            try
            {
                // Both checks repeat after the 1000 ms wait, because a disconnect or another
                // reconnect may happen in between.
                if (config != null && reConnect == null)
                {
                    await Task.Delay(1000);
                    if (!IsConnected&& config != null && reConnect == null)
                    {
                        reConnect = new Thread(() =>
                        {
                            // Read once: a disconnect may clear the field before this runs.
                            IConfigConnection Cconfig = config;
                            if (Cconfig != null)
                                Connect(Cconfig.ip, Cconfig.port, null, Cconfig.ConnectionType);
                        });
                        reConnect.Start();
                    }
                }
            }
            catch
            { }
        }
        private void checkConnection(IClientEvent client, IdataModelCore data)
        {
            // A null message from the shared results is taken as a lost link: the download flag
            // resets, the check action is told, and the link stops.
            if (data == null)
            {
                SendRecieveMessage.isDownloading = false;
                if (ConnectionCheck != null)
                    ConnectionCheck();
                Stop();

            }
        }
        public bool SendOrder(IOrderDataModel<OrderDataModel> order)
        {
            // The order is turned into bytes before the connection check, and the text-type client
            // is picked as the target.
            IdataModelCore dat = order.ClassExporter.getDataModelByte(dataType.Order);
            ITCPClientModel client = getConnection();
            // Sends only while IsConnected is true; otherwise it returns false and sends nothing.
            if (IsConnected)
            {
            return TCPclientConnect.getClientClass().sendMessage(client, dat);
            }
            return false;
        }
        public bool SendOrder(IdataModelCore data)
        {
            ITCPClientModel client = getConnection();
            if (IsConnected)
            {
                return TCPclientConnect.getClientClass().sendMessage(client, data);
            }
            return false;
        }
        public bool SendOrder(ITCPClientModel client, IdataModelCore data)
        {
            if (IsConnected)
            {
                return TCPclientConnect.getClientClass().sendMessage(client, data);
            }
            return false;
        }
        public ITCPClientModel getConnection()
        {
            // The first client whose config is of type Text; null if there is none.
            return TCPclientConnect.getClientClass().getClients().FirstOrDefault(m => m.config.ConnectionType == ConnectionType.Text);
        }
        /// <summary>
        /// A server answer of "T" completes the handshake; an Error of Unauthorized ("3") makes the
        /// client drop fully, as in a logout.
        /// </summary>
        public void ConnectionResault(IOrderModelReturn order)
        {
            if (order.OrderType == OrderType.Order)
            {
                if (order.Order[OrderType.goodOrBad] == "T")
                {
                    // Stops the answer timeout and drops any pending reconnect thread, since the
                    // link is now confirmed.
                    answerRemeinder.Cancellation();
                    ThreadRelease(0);
                    if (CallBack != null)
                    {
                        CallBack(order);
                        CallBack = null;
                    }
                    if (ConnectionCheck != null)
                    {
                        ConnectionCheck();
                    }
                    if (lastPage != null)
                    {
                        // A userID of 0 counts as no signed-in user, so nothing is flushed.
                        if (lastPage.userID != 0)
                        {
                            StateApp.AppJob = "LanriRa: @" + lastPage.UserName;
                            SendRecieveMessage.SendUnsendMessages(clientConnect, lastPage.userID, false);
                            SendRecieveMessage.HaveNewMessages(clientConnect, lastPage.userID);
                            SendRecieveMessage.GiveUnknowen(clientConnect, lastPage.userID);
                            SendRecieveMessage.sendUnsendFiles(lastPage, false);
                        }
                    }
                    else
                        StateApp.AppJob = "LanriRa: Setting Up as a Client";
                }
                else
                {
                    // Any other failed answer leaves the connection as it is.
                    if (order.Order[OrderType.Error] == ((int)ErrorMessage.Unauthorized).ToString())
                    {
                        Disconnect(true, true, true);
                    }
                }
            }
        }
        /// <summary>
        /// Shared by the connect and answer timeouts; it stops the link only when answerRemeinder
        /// reports cancelled.
        /// </summary>
        private void ResaltRemeinder()
        {
            if (answerRemeinder.isCanceled)
            {
                ThreadRelease(0);

                Stop();
            }
        }
        public void DisconnectAllConnections(ConnectionType connectionType, TCPConnectionType TypeOfConnection)
        {
            TCPclientConnect.getClientClass().DisconnectAll(connectionType, TypeOfConnection);
        }
        private async void checkClientsandConnections()
        {
            if (!looping)
                return;
            // Runs on a worker thread so the delays below do not block the reminder's caller.
            await Task.Run(async () =>
            {
                // Read once: a sign-out may clear the field while this runs.
                LastPage lastPage = this.lastPage;
                // More than one text connection, for example two after overlapping attempts,
                // triggers a full restart.
                int connectionCount = TCPclientConnect.getClientClass().getClients().Where(m => m.config.ConnectionType == ConnectionType.Text).Count();
                if (connectionCount>1)
                {
                    Restart();
                    return;
                }

                if (!IsConnected && config != null)
                {
                    // Waits 1000 ms and checks again, so an attempt that just started or just
                    // finished does not trigger a restart.
                    if (!answerRemeinder.isWaiting && !connectRemeinder.isWaiting)
                    {
                        await Task.Delay(1000);
                        if (!IsConnected && !answerRemeinder.isWaiting && !connectRemeinder.isWaiting && config != null)
                        {
                            Restart();
                            return;
                        }
                    }
                }
                // While connected, pending data for the saved user is sent in order: unknown
                // items, then messages after 250 ms, then files after another 1250 ms.
                if (IsConnected)
                    if (lastPage != null)
                    {
                        SendRecieveMessage.GiveUnknowen(clientConnect, lastPage.userID);
                        await Task.Delay(250);
                        SendRecieveMessage.SendUnsendMessages(clientConnect, lastPage.userID, false);
                        await Task.Delay(1250);
                        SendRecieveMessage.sendUnsendFiles(lastPage, true);
                    }
            });
        }
    }
}
