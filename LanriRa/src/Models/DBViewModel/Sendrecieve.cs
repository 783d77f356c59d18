/*
 * Static helpers that move chat messages and files between the local database and a server
 * connection. Text messages are stored as RecievedMessage records first and then sent as Message
 * orders whose Code is the record's Guid, so acknowledgements and seen notices from the other side
 * can be matched back by that id. Incoming Message orders become stored received records in the
 * same way. Files are first described by a FileDetail serialized as JSON into the record's
 * Message. sendUnsendFiles then starts at most one upload and one download, each on its own TCP
 * connection from makeConnection, and repeats the request in sendRequestFile until data starts
 * flowing. Static flags shared by every caller and thread (isFileSending, isSendingLocal,
 * isDownloadingLocal, isDownloading) stop a second transfer in the same direction, and the
 * completion callbacks clear the Local flags.
 */
using CommunicationLib;
using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs.CompressMedia;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.Models.DBViewModel
{
    /// <summary>
    /// Holds only static members, so its flags and fields are shared by every page and background
    /// task in the process.
    /// </summary>
    public class SendRecieveMessage
    {

        public static Action<string, bool> UpdateResault;


        /// <summary>
        /// Chat partner whose last-seen time UserState asks the server for; while it is null,
        /// UserState sends nothing.
        /// </summary>
        public static Person UsertoChat { set; get; }

        public static DateTime lastGetseen { get; set; } = new DateTime();

        /// <summary>
        /// Claimed under fileSendingLock in sendUnsendFiles, so only one caller at a time runs the
        /// upload and download selection.
        /// </summary>
        static bool isFileSending { set; get; } = false;
        static object fileSendingLock = new object();
        static bool isSending { set; get; } = false;
        /// <summary>
        /// Counts auto calls to downloadFile that were refused because a download was active; the
        /// second such call is let through, and starting a download resets it to 0.
        /// </summary>
        static int tries { set; get; } = 0;

        /// <summary>
        /// Set true when downloadFile sends a request; while it stays true, ResumeFile only
        /// restarts the file queue with priority, and downloadFile only proceeds for an auto retry.
        /// </summary>
        public static bool isDownloading { set; get; } = false;
        /// <summary>
        /// Claims the download direction from the moment a pending download is picked until
        /// sendRequestFile's done callback runs, or until no connection could be made.
        /// </summary>
        public static bool isDownloadingLocal { set; get; } = false;

        /// <summary>
        /// Claims the upload direction the same way as isDownloadingLocal; canTransfering and
        /// sendUnsendFiles skip uploads while it is true.
        /// </summary>
        public static bool isSendingLocal { set; get; } = false;

        /// <summary>
        /// Id of the most recently requested download; its log files are deleted before the next
        /// download request is sent.
        /// </summary>
        public static Guid lastDownloadID { set; get; } = Guid.Empty;
        /// <summary>
        /// Builds an outgoing record with a fresh Guid, state NotRecieved and Seen already true,
        /// and returns it at once. LocalUserid is stored as the recipient's local key, while userid
        /// and Suderid are the server ids placed in the order's userTo and userFrom. Saving and
        /// sending happen later on a new thread, so the caller can receive the record before it is
        /// in the database. Null is returned only if building the record throws.
        /// </summary>
        public static RecievedMessage sendMessage(string message, int userid, int Suderid, int LocalUserid, ClientConnect clientConnect, MediaType mType = MediaType.Text, ConnectionType messageType = ConnectionType.Database)
        {
            try
            {
                var code = GUIDMaker.make();
                RecievedMessage rm = new RecievedMessage
                {
                    deliveryType = DeliveryType.NotRecieved,
                    fk_userReciever_rm_id = LocalUserid,
                    Message = message,
                    ID = code,
                    MessageType = messageType,
                    RecieveTime = DateTime.UtcNow,
                    sendType = SendType.Sended,
                    Seen = true,
                    mediaType = mType
                };

                // The order is sent only after Add reports success. If the save fails, nothing
                // goes out and the record stays NotRecieved.
                new System.Threading.Thread(new System.Threading.ThreadStart(async () =>
                {
                    bool res = await rm.Add();
                    if (res)
                    {
                        // Create/Edit OrderModel
                        SendMessageOrder(clientConnect, message, userid, Suderid, code, messageType,rm.mediaType);

                    }
                })).Start();

                return rm;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Turns an incoming Message order into a stored received record keyed by the sender's
        /// code. userFrom must parse as an int, and SendTime must match the invariant pattern with
        /// two fractional-second digits. Any parse failure, exception or failed Add gives null. For
        /// every media type the stored text is taken from the order's FileName entry.
        /// </summary>
        public static async Task<RecievedMessage> RecieveMessage(IOrderModelReturn order, Guid code)
        {
            try
            {
                int userid = int.Parse(order.Order[OrderType.userFrom]);
                MediaType mtype = MessageProccess.GetRealMessage<MediaType>(order.Order[OrderType.mediaType]);
                DateTime sendtime = DateTime.ParseExact(order.Order[OrderType.SendTime], "yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture);

                // Media types whose enum name contains "File" get FileName replaced by a
                // FileDetail JSON pointing at the local save path. Later code reads it back with
                // toModelI.
                if (mtype.ToString().Contains("File")) // creat FileModel from path save path in model
                {
                    var fd = new FileDetail { LoaclName = SavePath.getPath(order.Order[OrderType.FileName]) };
                    order.Order[OrderType.FileName] = fd.toJasonI(fd);
                }

                // RecieveTime holds the sender's SendTime rather than the local arrival time.
                RecievedMessage rm = new RecievedMessage
                {
                    deliveryType = DeliveryType.Recieved,
                    fk_userReciever_rm_id = userid,
                    Message = order.Order[OrderType.FileName],
                    ID = code,
                    MessageType = ConnectionType.Database,
                    RecieveTime = sendtime,
                    sendType = SendType.Recieved,
                    mediaType = mtype
                };
                bool res = await rm.Add();
                if (res)
                    return rm;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Restarts a file transfer from zero. It loads the record by code when none is passed,
        /// rewrites its FileDetail and delivery state, and saves it. For a download it may restart
        /// the file queue, then waits 330 ms before returning the edited record.
        /// </summary>
        public static async Task<RecievedMessage> ResumeFile(Guid Code, bool unlocking, LastPage lastPage, RecievedMessage Rmes = null, bool priority=false)
        {
            if (Rmes == null)
                Rmes = new RecievedMessage().ReadCode(Code);

            // Stamps the record with the current UTC time as its transfer priority; PreparingFile
            // instead dates voice notes one year ahead.
            Rmes.PriorityTransferring = DateTime.Now.ToUniversalTime();

            var fd = new FileDetail().toModelI(Rmes.Message);

            // For outgoing files the current delivery state is kept in LastDeli. Incoming files
            // record Recieved.
            if (Rmes.sendType == SendType.Sended) fd.LastDeli = Rmes.deliveryType;
            else fd.LastDeli = DeliveryType.Recieved;

            // Percent starts again at 0, and the requested state becomes Resume whichever
            // direction is restarted.
            fd.Percent = 0;
            fd.state = unlocking ? LogState.Unlocking : LogState.Sending;
            fd.Requestedstate = LogState.Resume;
            Rmes.Message = fd.toJasonI(fd);
            // Unlocking records only change state here; every other record becomes DownloadNone
            // and goes through the file queue below.
            Rmes.deliveryType = unlocking ? DeliveryType.Unlocking : DeliveryType.DownloadNone;
            await Rmes.Edit();

            if (!unlocking)
            {
                // With priority, every download-type file connection is dropped first, then a 20
                // ms pause follows. This lets canTransfering see the download direction as free,
                // and the queue is then started even while isDownloading is true.
                if (priority)
                {
                    TCPclientConnect.getClientClass().DisconnectAll(ConnectionType.File, TCPConnectionType.Download);
                    await Task.Delay(20);
                }
                if (!isDownloading | priority) sendUnsendFiles(lastPage);
            }

            await Task.Delay(330);
            return Rmes;
        }

        /// <summary>
        /// Resends one stored message by id, looking up the recipient Person by its local key to
        /// get the serverID the order needs.
        /// </summary>
        public static async void sendMessageWithCode(ClientConnect clientConnect, Guid messageId, int Suserid)
        {
            // Create/Edit OrderModel
            await Task.Run(() =>
            {
                var message = new RecievedMessage().ReadCode(messageId);
                var reciever = new Person().Read(message.fk_userReciever_rm_id);
                SendMessageOrder(clientConnect, message.Message, reciever.serverID, Suserid, message.ID, message.MessageType,message.mediaType);
            });
        }



        /// <summary>
        /// Replays every record returned by ReadUnsendMessages, 210 ms apart. Outgoing ones are
        /// sent again as Message orders, skipping any whose recipient Person is not found; incoming
        /// ones are acknowledged with a delivery order. When UnsendFilePrepare is set, the file
        /// queue starts after the loop.
        /// </summary>
        public static async void SendUnsendMessages(ClientConnect clientConnect, int Suserid, bool UnsendFilePrepare = false)
        {
            await Task.Run(async () =>
            {
                Person person = new Person();
                var Messeges = new RecievedMessage().ReadUnsendMessages();
                await Task.Delay(100);
                foreach (RecievedMessage x in Messeges)
                {
                    if (x.sendType == SendType.Sended)
                    {
                        var reciever = person.Read(x.fk_userReciever_rm_id);
                        if (reciever != null)
                            SendMessageOrder(clientConnect, x.Message, reciever.serverID, Suserid, x.ID, x.MessageType, x.mediaType);
                    }
                    else if (x.sendType == SendType.Recieved)
                    {
                        // Acknowledges a received message by its code so the sender can update its
                        // delivery state.
                        SendDelieveryOrder(clientConnect, x.ID);
                    }
                    await Task.Delay(210);
                }
                if (UnsendFilePrepare)
                {
                    sendUnsendFiles(clientConnect.lastPage);
                }
            });
        }

        /// <summary>
        /// Asks the server, with a HaveNew order carrying this user's server id, whether messages
        /// are waiting.
        /// </summary>
        public static async void HaveNewMessages(ClientConnect clientConnect, int Suserid)
        {
            await Task.Run(() =>
            {
                var order = new OrderDataModel(OrderType.HaveNew);
                order.setData(OrderType.userId, Suserid.ToString());
                clientConnect.SendOrder(order);
            });
        }

        /// <summary>
        /// Sends a User order for each local person returned by ReadUnknowen, carrying this user's
        /// id as otherId and the unknown person's server id as userId. Afterwards it deletes any
        /// local Person whose serverID equals this user's own id.
        /// </summary>
        public static async void GiveUnknowen(ClientConnect clientConnect, int Suserid)
        {
             await Task.Run(async () =>
            {
                Person person = new Person();
                person.isServer = false;
                List<Person> unknowen = await person.ReadUnknowen();
                if (unknowen.Count > 0)
                {
                    await Task.Delay(150);
                    // ForEach does not await the async lambdas. All their 100 ms delays run side
                    // by side, so the orders leave about together, and the deletion below can run
                    // before them.
                    unknowen.ForEach(async p => // to make request unknowen user
                    {
                        await Task.Delay(100);
                        IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.User);
                        order.setData(OrderType.otherId, Suserid.ToString());
                        order.setData(OrderType.userId, p.serverID.ToString());
                        clientConnect.SendOrder(order);
                    });
                }
                var me = person.readByserverid(Suserid);
                if (me != null)
                    await me.Delete();
            });
        }

        /// <summary>
        /// Does nothing when disconnected at call time. Each seen notice is a MessageSeen order
        /// carrying the message's code, spaced 80 ms apart.
        /// </summary>
        public static async void SendSennMessages(ClientConnect clientConnect, List<RecievedMessage> recievedMessages)
        {
            if (clientConnect.IsConnected)
            {
                await Task.Run(async () => {
                    // Seen notices go only for received messages whose delivery state is Recieved. The
                    // loop stops if the connection drops partway through.
                    var unSenns = recievedMessages.Where(m => m.sendType == SendType.Recieved && m.deliveryType == DeliveryType.Recieved).ToList();
                    await Task.Delay(100);

                    foreach (RecievedMessage seens in unSenns)
                    {
                        if (!clientConnect.IsConnected)
                        {
                            break;
                        }
                        await Task.Delay(80);
                        IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.MessageSeen);
                        // The exported data model carries the message Guid as Code, which the
                        // receiving side uses to find the message; ForceLog is set on every such
                        // order here.
                        IdataModelCore data = order.ClassExporter.getDataModelByte(dataType.Order);
                        data.Code = seens.ID;
                        data.ForceLog = true;
                        clientConnect.SendOrder(data);
                    }
                });
            }
        }

        /// <summary>
        /// After a 150 ms pause, sends a LastSeen order for the current chat partner; any exception
        /// is swallowed.
        /// </summary>
        public static async void UserState(ClientConnect clientConnect, int Suserid)
        {
            await Task.Run(async () =>
            {
                try
                {
                    if (UsertoChat != null)
                    {
                        var order = new OrderDataModel(OrderType.LastSeen);
                        order.setData(OrderType.otherId, Suserid.ToString());
                        order.setData(OrderType.userId, UsertoChat.serverID.ToString());
                        await Task.Delay(150);
                        clientConnect.SendOrder(order);
                    }
                }
                catch
                {

                }
            });
        }


        // Send Method
        public static void SendMessageOrder(ClientConnect clientConnect, string message, int userid, int Suderid, Guid code, ConnectionType messageType,MediaType mtype)
        {
            // Sends nothing while disconnected. For file media types the message argument is
            // FileDetail JSON. The text actually sent is the server file name, or the local file
            // name when ServName is empty, plus the file size and an optional reply code.
            if (clientConnect.IsConnected)
            {
                var order = new OrderDataModel(OrderType.Message);
                if (mtype.ToString().Contains("File"))
                {
                    var fd = new FileDetail().toModelI(message);
                    // For example, a LoaclName ending in "photo.jpg" with an empty ServName sends
                    // "photo.jpg" as the text.
                    if (fd.ServName != "")
                    {
                        message = fd.ServName;
                        
                    }
                    else
                    {
                        message = Path.GetFileName(fd.LoaclName);
                    }

                    order.setData(OrderType.fileSize, fd.Size.ToString());
                    if (!string.IsNullOrEmpty(fd.Reply))
                        order.setData(OrderType.replayCode, fd.Reply);
                    // Only voice and music orders carry a display length in ShowFile.
                    if (mtype == MediaType.VoiceFile || mtype == MediaType.AudioFile)
                        order.setData(OrderType.ShowFile, fd.ShowName);

                }
                // Every order carries the text, media type and connection type as integer strings,
                // plus the recipient and sender server ids.
                order.setData(OrderType.textMessage, message);
                order.setData(OrderType.mediaType, ((int)mtype).ToString());
                order.setData(OrderType.ConnectionType, ((int)messageType).ToString());

                order.setData(OrderType.userTo, userid.ToString());
                order.setData(OrderType.userFrom, Suderid.ToString());
                // The message Guid set as Code identifies this message on both ends; delivery and
                // seen orders later refer back to the same Code.
                var codemodel = order.ClassExporter.getDataModelByte(dataType.Order);
                codemodel.Code = code;
                codemodel.ForceLog = true;

                clientConnect.SendOrder(codemodel);
            }
        }
        #region ForSend
        /// <summary>
        /// Uses the MessageSeen order type with only the message code, the same shape
        /// SendSennMessages sends.
        /// </summary>
        public static void SendDelieveryOrder(ClientConnect clientConnect, Guid code)
        {
            if (clientConnect.IsConnected)
            {
                var order = new OrderDataModel(OrderType.MessageSeen);
                var codemodel = order.ClassExporter.getDataModelByte(dataType.Order);
                codemodel.Code = code;
                codemodel.ForceLog = true;
                clientConnect.SendOrder(codemodel);
            }
        }
        #endregion


        // file
        public static async Task<RecievedMessage> PreparingFile(string filename, int userid, LastPage lastPage, FileQuality fq, ReplyModel replyModel = null)
        {
            // Creates the outgoing file record with a FileDetail JSON as its Message, then starts
            // the file queue. The record is returned only when Add succeeds.
            var finfo = new FileInfo(filename);
            if (finfo != null)
            {
                // A reply is serialized with MainMessage cleared to an empty string before it goes
                // into FileDetail.Reply.
                string rep = null;
                if (replyModel != null && replyModel.RepMessage != null)
                {
                    replyModel.MainMessage = "";
                    rep = ReplyModel.toJason(replyModel);
                }
                // codeC is built from the current user's id and only feeds the server file name
                // for non-voice files.
                string codeC = GUIDMaker.DateMaker(lastPage.userID.ToString());
                Guid codeG = GUIDMaker.make();
                // Files are marked UnLocked when the page has a non-empty secWort and None
                // otherwise; a pending voice note is forced back to None below.
                var fd = new FileDetail
                {
                    LoaclName = finfo.FullName,
                    Requestedstate = LogState.Accept,
                    Percent = 0,
                    Fquality = fq,
                    seen = true,
                    Size = finfo.Length,
                    state = LogState.Sending,
                    lockS = lastPage.secWort == ""? lockStatus.None  : lockStatus.UnLocked,
                    Reply = rep
                };
                
                if(StateApp.lastVoice != null)
                {
                    fd.lockS = lockStatus.None;
                }
                // Locked files get the lock suffix on their stored local name; sendingFile strips
                // it again via getUnLockPath before reading the file.
                if (fd.lockS == lockStatus.UnLocked)
                    fd.LoaclName += StaticValues.lockformat;

                string nname = Path.GetFileName(fd.LoaclName);
                // Voice notes skip compression (Orginal quality), show the recorded length, and
                // keep the plain file name on the server. Other files get a display name built
                // from name and size, and a server name built by SavePath from the lock state and
                // codeC.
                if (StateApp.lastVoice != null)
                {
                    fd.Fquality = FileQuality.Orginal;
                    fd.ShowName = StateApp.VoiceLen;
                    fd.ServName = finfo.Name;
                }
                else
                {
                    fd.ShowName = SavePath.getCorrectName(nname, finfo.Length);
                    fd.ServName = SavePath.getServerFileName(fd.LoaclName, fd.lockS,codeC);
                }
                string jmodel = fd.toJasonI(fd);
                RecievedMessage recievedMessage = new RecievedMessage
                {
                    mediaType = MediaType.File,
                    deliveryType = DeliveryType.None,
                    fk_userReciever_rm_id = userid,
                    Message = jmodel,
                    MessageType = ConnectionType.File,
                    RecieveTime = DateTime.UtcNow,
                    sendType = SendType.Sended,
                    Seen = true,
                    ID = codeG

                };
                // A voice note gets a priority stamp one year ahead and the VoiceFile media type.
                // lastVoice is cleared, and any running upload connection is dropped so the voice
                // note can go next.
                if (StateApp.lastVoice != null)
                {
                    recievedMessage.PriorityTransferring = DateTime.Now.ToUniversalTime().AddYears(1);
                    recievedMessage.mediaType = MediaType.VoiceFile;
                    StateApp.lastVoice = null;
                    resetSending();
                }
                    bool res = await recievedMessage.Add();
                // The queue is started without awaiting and whether or not Add succeeded.
                Task.Run(() => sendUnsendFiles(lastPage));
                if (res)
                    return recievedMessage;
            }
            return null;

        }

        #region TransferFuncs
        /// <summary>
        /// Returns null when a connection of this direction already exists, so this path opens at
        /// most one per direction. Otherwise it opens one through isConnectionOK and returns it
        /// only if it reports connected.
        /// </summary>
        static async Task<ITCPClientModel> makeConnection(TCPConnectionType connectionType, LastPage lp)
        {
            if (TCPclientConnect.getClientClass().countConnectionWithType(connectionType) > 0)
                return null;
            ITCPClientModel client = await isConnectionOK(lp, false, false, connectionType);
            if (client != null)
            {
                if (client.isConnected)
                    return client;
            }
            return null;
        }
        /// <summary>
        /// Scans the connections of one direction, skipping any whose Memory is Full. Among the
        /// rest, it disconnects connected ones that fail the functional check and returns true at
        /// the first one that passes. If every connection is Full, or none pass, the result is
        /// false.
        /// </summary>
        static bool isClientFunctional(ITCPclient connection, TCPConnectionType ConnectType)
        {
            var cons = connection.getConnectionWithType(ConnectType).ToList();
            if (cons != null)
            {
                for (int i = 0; i < cons.Count; i++)
                {
                    if (cons[i].Memory != TransferMemory.Full)
                    {
                        if (!connection.isClientFunctional(cons[i]))
                        {
                            if (cons[i].isConnected)
                                connection.Disconnect(cons[i]);
                        }
                        else
                            return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Drops every file Send connection, if any exist.
        /// </summary>
        static void resetSending()
        {
            ITCPclient connection = TCPclientConnect.getClientClass();
            if (connection.countConnectionWithType(TCPConnectionType.Send) != 0)
            {
                connection.DisconnectAll(ConnectionType.File, TCPConnectionType.Send);

            }
        }
        /// <summary>
        /// Decides which transfer directions may start now: Send, Download, all (both) or None. A
        /// direction is free when it isn't already claimed by its local flag and it has either no
        /// connection or no working one.
        /// </summary>
        static TCPConnectionType canTransfering() // {-1 = no priority,0=more than 2,1=download,2 =upload}
        {
            // Trace: with nothing claimed locally, no Send connection and a working Download
            // connection, the result is Send. If the download side were also free, the Send
            // already chosen would turn into all.
            var priorty = TCPConnectionType.None;
            var connection = TCPclientConnect.getClientClass();
            if (!isSendingLocal)
            {

                if (connection.countConnectionWithType(TCPConnectionType.Send) == 0)
                    priorty = TCPConnectionType.Send;
                else if (!isClientFunctional(connection, TCPConnectionType.Send))
                    priorty = TCPConnectionType.Send;
            }
            if (!isDownloadingLocal)
            {
                if (connection.countConnectionWithType(TCPConnectionType.Download) == 0)
                    priorty = priorty == TCPConnectionType.Send ? TCPConnectionType.all :TCPConnectionType.Download;
                else if (!isClientFunctional(connection, TCPConnectionType.Download))
                    priorty = priorty == TCPConnectionType.Send ? TCPConnectionType.all : TCPConnectionType.Download;
            }
            return priorty;
        }
        /// <summary>
        /// The gate does not block: a caller that finds isFileSending already set returns at once
        /// without doing anything. The winner picks at most one pending upload and one pending
        /// download. sendingFile and downloadFile are async void, so the gate reopens once they
        /// reach their first await, while the Local flags keep each direction claimed until its
        /// transfer request finishes.
        /// </summary>
        public static void sendUnsendFiles(LastPage lp, bool auto = false)
        {
            bool free = false;
            lock (fileSendingLock)
                if (!isFileSending)
                    isFileSending = free = true;
            if (free)
            {
                var pri = canTransfering();
                ILog log = Log.Getlogclass();
                if (pri != TCPConnectionType.None)
                {
                    RecievedMessage ufile = null;
                    if (pri == TCPConnectionType.Send || pri == TCPConnectionType.all)
                    {
                        if (!isSendingLocal)
                        {
                            ufile = new RecievedMessage().ReadUnsendFiles();
                            if (ufile != null)
                            {
                                isSendingLocal = true;
                                sendingFile(ufile, lp, log);
                            }
                        }
                    }
                    if (pri == TCPConnectionType.Download || pri == TCPConnectionType.all)
                    {
                        ufile = new RecievedMessage().ReadUnDonwloadFiles();
                        if (ufile != null)
                        {
                            isDownloadingLocal = true;
                            downloadFile(ufile, lp, log, auto);
                        }
                    }
                }
                // Reset outside the lock, after both directions have been handed off.
                isFileSending = false;
            }
        }
        /// <summary>
        /// With kill, it deletes log files and disconnects every File connection, returning null.
        /// Otherwise it drops disconnected connections of the requested direction and returns the
        /// first one left. If none is left and last is false, it opens a new File client to the
        /// page's server address and port, tagged with the direction, and returns it when Connect
        /// succeeds.
        /// </summary>
        static async Task<ITCPClientModel> isConnectionOK(LastPage lp, bool last = false, bool kill = false, TCPConnectionType connectionType = TCPConnectionType.Download)
        {
            var connection = TCPclientConnect.getClientClass();
            if (kill)
            {
                Log.Getlogclass().DeleteLogFiles(false);
                var cns = connection.getClients().Where(m => m.config.ConnectionType == ConnectionType.File).ToList();
                for (int i = 0; i < cns.Count; i++)
                {
                    connection.Disconnect(cns[i]);
                    cns.Remove(cns[i]);
                    i--;
                }
                return null;
            }
            var cons = connection.getConnectionWithType(connectionType);
            for (int i = 0; i < cons.Count; i++)
            {
                if (!cons[i].isConnected)
                {
                    connection.Disconnect(cons[i]);
                    cons.Remove(cons[i]);
                    i--;
                }
            }
            if (cons.Count > 1)
            {
                for (int i = 1; i < cons.Count; i++)
                {
                    connection.Disconnect(cons[i]);
                    cons.Remove(cons[i]);
                }
            }
            // A single surviving connection is reused instead of opening a new one.
            if (cons.Count == 1)
                return cons[0];

            if (!last)
            {
                var configTCP = ConfigTCP.setConfig(lp.IPServer, lp.PortServer, eventType.Client, ConnectionType.File); ;
                var client = TCPclientConnect.getClientClass();
                ITCPClientModel newClient = client.setClientwithConfig(configTCP);
                newClient.ConnectionType = connectionType;
                bool res = await client.Connect(newClient, ConnectionSetup.getClass().NewMessage);
                if (res)
                    return newClient;
            }
            return null;
        }
        /// <summary>
        /// Prepares and starts one upload. It reads locked files from their unlock path and
        /// compresses anything not marked Orginal. It then opens a Send connection and repeats the
        /// file-preparation call through sendRequestFile, which clears isSendingLocal when it
        /// finishes; without a connection the flag is cleared at once.
        /// </summary>
        static async void sendingFile(RecievedMessage ufile, LastPage lp, ILog log)
        {
            var fd = FileDetail.toModel(ufile.Message);

            fd.Requestedstate = LogState.Resume;
            fd.Requestedstate = LogState.Accept;

            if (fd.lockS == lockStatus.UnLocked)
            {
                fd.LoaclName = SavePath.getUnLockPath(fd.LoaclName);
            }
            if (fd.Fquality != FileQuality.Orginal)
            {
                // Tells listeners subscribed to "Service" that compression is running.
                Xamarin.Forms.MessagingCenter.Send<string, bool>("Compressing...", "Service", true);
                var res = CompressingMedia.CompressMedia(fd, ufile);
                if (res != null)
                {
                    var fl = new FileInfo(res);
                    // Only a non-empty, existing compressed file replaces the original. Otherwise
                    // the original is sent unchanged.
                    if (fl.Exists && fl.Length != 0)
                    {
                        // The server keeps the file under the compressed file's format; the other
                        // user asks for it by ServName.
                        fd.ServName = fd.ServName.Replace(Path.GetExtension(fd.LoaclName), Path.GetExtension(res));
                        fd.LoaclName = res;
                        fd.Fquality = FileQuality.Orginal;
                        if (fd.lockS == lockStatus.UnLocked)
                        {
                            fd.LoaclName += StaticValues.lockformat;
                        }
                        fd.ShowName = SavePath.getCorrectName(fd.LoaclName, fl.Length);
                        fd.Size = fl.Length;
                        ufile.Message = FileDetail.toJason(fd);
                        ufile.Edit();
                        // The stored record keeps the lock-suffixed name, while the transfer
                        // itself reads the unlocked path.
                        if (fd.lockS == lockStatus.UnLocked)
                        {
                            fd.LoaclName = SavePath.getUnLockPath(fd.LoaclName);
                        }
                    }
                }
            }
            var client = await makeConnection(TCPConnectionType.Send, lp);
            if (client != null)
            {
                // The password goes with the transfer only for locked files; unlocked ones send an
                // empty string.
                string secWort = fd.lockS == lockStatus.None ? "" : lp.secWort;
                sendRequestFile(() => {
                    log.preparingFile(client, FileType.File, fd.LoaclName, "", fd.Size, ufile.ID, secWort, fd.ServName);
                }, () => isSendingLocal = false,
                client);
            }
            else
                isSendingLocal = false;
        }
        /// <summary>
        /// Proceeds when no download is active, or when this is an auto call after an earlier auto
        /// call was refused. Trace: with isDownloading true, the first auto call sees tries 0, is
        /// refused and sets tries to 1; the second auto call proceeds and resets tries to 0. It
        /// sends a RequestFile order by server name, or by local file name when ServName is empty,
        /// with the message id as Code.
        /// </summary>
        static async void downloadFile(RecievedMessage ufile, LastPage lp, ILog log, bool auto)
        {
            if (!isDownloading || (tries > 0 & auto))
            {
                var client = await makeConnection(TCPConnectionType.Download, lp);

                if (client != null)
                {
                    var fd = FileDetail.toModel(ufile.Message);
                    fd.Requestedstate = LogState.Resume;
                    var cc = ClientConnect.getClass();
                    // Log files of the previous download are deleted before this one is recorded
                    // as the latest.
                    if (lastDownloadID != Guid.Empty)
                        log.DeleteLogFiles(lastDownloadID);
                    lastDownloadID = ufile.ID;
                    isDownloading = true;
                    tries = 0;
                    string name = fd.ServName;
                    if (name == "")
                        name = Path.GetFileName(fd.LoaclName);
                    OrderDataModel order = new OrderDataModel(OrderType.RequestFile);
                    order.setData(OrderType.FileName, name);
                    order.setData(OrderType.userId, lp.userID.ToString());
                    IdataModelCore idcore = order.ClassExporter.getDataModelByte(dataType.Order);
                    idcore.Code = ufile.ID;
                    sendRequestFile(() =>
                    {
                        cc.SendOrder(client, idcore);
                    }, () =>
                    {
                        isDownloadingLocal = false;
                    }, client);
                }
                else
                    isDownloadingLocal = false;
            }
            else if (auto)
            {
                isDownloadingLocal = false;
                tries++;
            }
            else
                isDownloadingLocal = false;
        }

        /// <summary>
        /// Runs in the background. It sends the request, waits 1.8 s, and stops as soon as the
        /// connection's Memory rises above Empty. Since tries starts at 1, the request is sent
        /// once; if Memory is still Empty after the wait, the connection is disconnected. DoneFunc
        /// runs on every exit, including when the client was already disconnected and nothing was
        /// sent.
        /// </summary>
        static void sendRequestFile(Action func, Action DoneFunc, ITCPClientModel Client)
        {
            Task.Run(async () =>
            {
                // This local counter shadows the static tries field, which it never touches.
                int tries = 1;
                while (Client.isConnected)
                {
                    func();
                    await Task.Delay(1800);
                    if (Client.Memory > TransferMemory.Empty)
                    {
                        break;
                    }
                    --tries;
                    if (tries > 0) continue;
                    if (Client.Memory == TransferMemory.Empty)
                        TCPclientConnect.getClientClass().Disconnect(Client);
                    break;
                }
                DoneFunc();
            });
        }
        #endregion
    }
    #region DBModels
    /// <summary>
    /// Sign-in form model serialized through JasonModels; DisplayName supplies each field's label.
    /// </summary>
    public class SignIn : JasonModels<SignIn>
    {
        [DisplayName("Name of User's Account")]
        public string UserName { set; get; }
        [DisplayName("User's Password")]
        public string Password { set; get; }
    }

    /// <summary>
    /// Registration form model; PasswordRepeat is kept beside Password for the form to compare.
    /// </summary>
    public class SignUp : JasonModels<SignUp>
    {
        [DisplayName("Name of User's Account")]
        public string UserName { set; get; }
        [DisplayName("User's Sex")]
        public Sex Sex { set; get; }
        [DisplayName("User's Number")]
        public string Number { set; get; }
        [DisplayName("User's Password")]
        public string Password { set; get; }
        [DisplayName("User's Password")]
        public string PasswordRepeat { set; get; }
    }
    #endregion
}
