using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLib.TCP;
using LanriRa.Libs.CallLog;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using LanriRa.Models.DBViewModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.Libs.SharedCode
{
    /// <summary>
    /// Every member is static, so the client connection, the lock and the FrontUpdate subscribers
    /// are shared by every link handled in the process.
    /// </summary>
    public class MessageProccess
    {

        /// <summary>
        /// Client-side connection taken from ClientConnect.getClass(); its lastPage supplies the
        /// signed-in user id that NewMessageClient, RecievedCallClient and MakeFakeUser compare
        /// against or send.
        /// </summary>
        public static ClientConnect clientConnect { get; set; } = ClientConnect.getClass();
        /// <summary>
        /// Held by frontUpdate only while it checks the sleep state and schedules its task; the
        /// event handlers themselves run on that task, outside the lock.
        /// </summary>
        public static object ServerClientLock = new object();
        /// <summary>
        /// UI subscribers that frontUpdate invokes from inside a Task.Run, so they are called on a
        /// thread-pool thread rather than the caller's thread.
        /// </summary>
        public static event Action<IOrderModelReturn> FrontUpdate;
		/// <summary>
		/// Drops every subscriber at once; frontUpdate still returns true afterwards whenever a
		/// main page exists, because invoking a null event through ?. does nothing.
		/// </summary>
		public static void ClearFrontUpdate() {
			FrontUpdate = null;
		}

		/// <summary>
		/// Server-side entry for one received payload. Decoding failures and exceptions from the
		/// handlers that are plain void methods are swallowed by the catch below, so the sender
		/// gets no reply in those cases.
		/// </summary>
		public static void ServerMes(IdataModelCore data, ITCPClientModel client)
        {
            Task.Run(() =>
            {
                try
                {
                    // The decoded order is passed to most handlers, but data is kept too:
                    // Messageserver stores its raw bytes, and the file and call handlers reuse
                    // data.Code as the transfer or call id.
                    IOrderModelReturn order = data.ConvertToIdataModel().dataReader.getModel();

                    switch (order.OrderType)
                    {
                        case OrderType.Order:
                            ConnectServer(order, client);
                            break;
                        case OrderType.SignUp:
                            SignUpServer(order, client);
                            break;
                        case OrderType.SignIn:
                            SignInServer(order, client);
                            break;
                        case OrderType.SignOut:
                            SignOutServer(order, client);
                            break;
                        case OrderType.Allusers:
                            AllUserserver(order, client);
                            break;
                        case OrderType.Message:
                            // The raw data goes along so that the stored and forwarded message
                            // keeps the client's payload and its code, which becomes the message
                            // id.
                            Messageserver(data,  order, client, ConnectionType.Text);
                            break;
                        case OrderType.HaveNew:
                           haveNewServer(order, client);
                            break;
                        case OrderType.MessageSeen:
                            // Only data.Code is used: it is the id of the message that the
                            // recipient reports as seen.
                            MessageSeenServer(data);
                            break;
                        case OrderType.User:
                            UserInfoserver(order, client);
                            break;
                        case OrderType.LastSeen:
                            LastSeenServer(order, client);
                            break;
                        case OrderType.RequestFile:
                            // The transfer code is echoed back in any error, so the client can
                            // find the message that asked for the file.
                            sendFileServer(order, client, data.Code);
                            break;
                        case OrderType.CallRequest:
                            SendCallServer(order, client, data.Code);
                            break;
                        case OrderType.RingingCall:
                            // Ringing and busy notices are relayed to the user in ByU, who is the
                            // one SendCallServer requires to have sent the CallRequest; decline,
                            // begin and end go to the user in ToU.
                            SendDeliveryCallServer(order, data.Code, OrderType.RingingCall, OrderType.ByU, client);
                            break;
                        case OrderType.BusyCall:
                            SendDeliveryCallServer(order, data.Code, OrderType.BusyCall, OrderType.ByU, client);
                            break;
                        case OrderType.CallDecline:
                            SendDeliveryCallServer(order, data.Code, OrderType.CallDecline, OrderType.ToU, client);
                            break;
                        case OrderType.BeginCall:
                            SendDeliveryCallServer(order, data.Code, OrderType.BeginCall, OrderType.ToU, client);
                            break;
                        case OrderType.EndCall:
                            SendDeliveryCallServer(order, data.Code, OrderType.EndCall, OrderType.ToU, client);
                            break;
                        case OrderType.UserState:
                            // UserState and userSex skip the name filter in SendDeliveryCallServer
                            // and are relayed directly to the user in ToU.
                            SendMessageBetweenClients(order, data.Code, OrderType.UserState, OrderType.ToU, client);
                            break;
                        case OrderType.userSex:
                            SendMessageBetweenClients(order, data.Code, OrderType.userSex, OrderType.ToU, client);
                            break;
                        case OrderType.PassworSend:
                            PasswordCheckServer(order, client);
                            break;
                        case OrderType.EditProfile:
                            EditProfileServer(order, client);
                            break;
                        case OrderType.BlockAUser:
                            BlockUserServer(order, client);
                            break;
                        case OrderType.BlockList:
                            BlockUserListServer(order, client);
                            break;


                    }

                }
                catch { }


            });





        }

        /// <summary>
        /// Client-side counterpart of ServerMes with the same Task.Run and catch pattern; order
        /// types without a case here are dropped without any reply.
        /// </summary>
        public static void ClientMes(IdataModelCore data, ITCPClientModel client)
        {
            Task.Run(() =>
            {
                try
                {
                    IOrderModelReturn order = data.ConvertToIdataModel().dataReader.getModel();

                    switch (order.OrderType)
                    {
                        case OrderType.Order:
                            ConnectClient(order, client);
                            break;

                        case OrderType.SignOut:
                            SignOutClient(order, client);
                            break;
                        case OrderType.Allusers:
                            AllUserClient(order, client);
                            break;
                        case OrderType.Message:
                            NewMessageClient(order, client, data.Code);
                            break;
                        case OrderType.MessageDelivery:
                            MessageDelveryAnswerClient(order);
                            break;
                        case OrderType.User:
                            UserInfoClient(order, client);
                            break;
                        case OrderType.LastSeen:
                            LastSeenClient(order, client);
                            break;
                        case OrderType.RequestFile:
                            RequestFileClient(order, client);
                            break;
                        case OrderType.CallRequest:
                            RecievedCallClient(order, client,data.Code);
                            break;
                        case OrderType.RingingCall:
                            // Each call notice is turned into the AnswerType that
                            // DeliveryCallClient applies, but it is applied only when it matches
                            // the call currently held.
                            DeliveryCallClient(order, data.Code, AnswerType.Ringing, client);
                            break;
                        case OrderType.CallDecline:
                            DeliveryCallClient(order, data.Code, AnswerType.Declined, client);
                            break;
                        case OrderType.BusyCall:
                            DeliveryCallClient(order, data.Code, AnswerType.Busy, client);
                            break;
                        case OrderType.BeginCall:
                            DeliveryCallClient(order, data.Code, AnswerType.Ongoing, client);
                            break;
                        // The other side ended the call: it ends here as a declined one does.
                        case OrderType.EndCall:
                            DeliveryCallClient(order, data.Code, AnswerType.Declined, client);
                            break;
                       
                        case OrderType.UserState:
                            // Both presence kinds go to the same handler, which forwards them to
                            // the UI only for the chat that is open.
                            UserSituationClient(order, client);
                            break;
                        case OrderType.userSex:
                            UserSituationClient(order, client);
                            break;
                        case OrderType.PassworSend:
                            PasswordCheckClient(order);
                            break;
                        case OrderType.BlockAUser:
                            BlockAUserClient(order);
                            break;
                        case OrderType.BlockList:
                            BlockListClient(order);
                            break;

                    }

                }
                catch { }


            });





        }

        /// <summary>
        /// Handles a progress or completion notice of a file transfer. It finds the message by the
        /// transfer code, rewrites the FileDetail JSON kept in that message's Message text, and
        /// tells the UI. Because the method is async void, the caller does not wait for the row to
        /// be saved.
        /// </summary>
        public static async void FileLogNoties(IlogFileModel<OrderDataModel> flog, ITCPClientModel Client)
        {
            await Task.Run(async () =>
            {
                // Without FileInfo there is no progress order to read, so the notice is ignored.
                if (flog.FileInfo != null)
                {
                    IOrderModelReturn order = flog.FileInfo.getModel();




                    // Only transfers whose code is also the id of a stored received message are
                    // tracked; any other transfer code is ignored here.
                    RecievedMessage Rmess = new RecievedMessage().ReadCode(flog.Data.Code);
                    if (Rmess != null)
                    {
						// The flag is cleared for every notice about a known message, whatever
						// state that notice carries.
						LanriRa.Models.DBViewModel.SendRecieveMessage.isDownloading = false;

						// The UI order starts with the progress order's type and carries the
						// message id; editType later turns it into FileDownloaded or FileProgress.
						OrderDataModel frontOrder = new OrderDataModel(order.OrderType);
                        frontOrder.setData(OrderType.MessageId, Rmess.ID.ToString());
                        FileDetail DtailOfFile = JasonModels<FileDetail>.toModel(Rmess.Message);
                        // A detail already marked Error skips progress handling and goes to the
                        // cancel branch below.
                        if (DtailOfFile.Requestedstate != LogState.Error)
                        {
                            DtailOfFile.Requestedstate = LogState.FilePrepairing;
                            DtailOfFile.state = flog.State;
                            if (order.Order.ContainsKey(OrderType.Percent))
                            {
                                int percent = -1;
                                int.TryParse(order.Order[OrderType.Percent], out percent);
                                if (percent != -1)
                                    DtailOfFile.Percent = percent;
                            }

							// The speed is stored as the raw string from the order, with no
							// parsing.
							if (order.Order.ContainsKey(OrderType.TransferSpeed))
							{
                                DtailOfFile.Speed = order.Order[OrderType.TransferSpeed];
							}

							// Completion: the detail becomes Downloaded. The delivery state is
							// then resolved by enum order: Downloading is restored to its
							// pre-download state, and any other state below NotRecieved is taken
							// as a finished upload.
							if (DtailOfFile.state == LogState.Done)
                            {
								DtailOfFile.Requestedstate = LogState.Downloaded;
								if (Rmess.deliveryType < DeliveryType.NotRecieved)
								{
									frontOrder.editType(OrderType.FileDownloaded);
									DtailOfFile.Percent = 100;
									if (Rmess.deliveryType == DeliveryType.Downloading)
									{
										LanriRa.Models.DBViewModel.SendRecieveMessage.isDownloading = false;
										// A received file becomes Seen; a sent one goes back to
										// the delivery state kept in the FileDetail as LastDeli.
										if (Rmess.sendType == SendType.Recieved)
										    Rmess.deliveryType = DeliveryType.Seen;
										else
											Rmess.deliveryType = DtailOfFile.LastDeli;
									}
									else
									{
										// After the upload, the message is reset to NotRecieved
										// and sent with its code through sendMessageWithCode,
										// using the signed-in user's id from lastPage.
										Rmess.deliveryType = DeliveryType.NotRecieved;
										Models.DBViewModel.SendRecieveMessage.sendMessageWithCode(clientConnect, Rmess.ID, clientConnect.lastPage.userID);

									}
								}
                                // The progress service is stopped only when no call is on and the
                                // log reports no other transfer still running.
                                if (!CallFunctions.GetClass().OnCall && !Log.Getlogclass().HaveFileTransfering())
                                    MessagingCenter.Send<string>("", "CancelProgressService");

                                // The row keeps the detail only as JSON text, so the updated
                                // FileDetail is serialized back into Message before Edit saves it.
                                Rmess.Message = DtailOfFile.toJasonI(DtailOfFile);
                                await Rmess.Edit();

							    // After the row is saved, the gallery is given the local path and
							    // sendUnsendFiles is invoked for the last page.
							    StateApp.updateGallery?.Invoke(DtailOfFile.LoaclName);
                                SendRecieveMessage.sendUnsendFiles(clientConnect.lastPage,false);
							}
                            else
                            {
                                // The service text is built before state is overwritten; for
                                // example, a state S with Percent 40 is sent as "S: 40%".
                                MessagingCenter.Send<string, bool>(string.Format("{0}: {1}%", DtailOfFile.state, DtailOfFile.Percent), "Service", true);
                                // The order type's numeric value is reused directly as a LogState.
                                DtailOfFile.state = (LogState)order.OrderType;
                                if (flog.State == LogState.Canceled && Rmess.deliveryType == DeliveryType.Downloading)
                                    Rmess.deliveryType = DeliveryType.DownloadNone; // cut off: the queue resumes it from what arrived
                                Rmess.Message = DtailOfFile.toJasonI(DtailOfFile);
                                await Rmess.Edit();
                                frontOrder.editType(OrderType.FileProgress);
                            }

                            // Notices in the WaitingForAnAnswer state update the row but are not
                            // shown in the UI.
                            if (flog.State != LogState.WaitingForAnAnswer)
                                MessageProccess.frontUpdate(frontOrder.getModel());

                        }
                        else
                        {
                            // Error path: the transfer is cancelled with No_connection, the
                            // download flag is cleared if this was a download, the service is
                            // stopped when nothing else transfers, and sendUnsendFiles is
                            // scheduled through RunFuncOnDelay with a delay argument of 1000.
                            Log.Getlogclass().CancelFileSending(flog.Data.Code, Client, ErrorMessage.No_connection);
                            if(Rmess.deliveryType == DeliveryType.Downloading)
                                LanriRa.Models.DBViewModel.SendRecieveMessage.isDownloading = false;
                            if (!Log.Getlogclass().HaveFileTransfering())
                                MessagingCenter.Send<string>("", "CancelProgressService"); 
                            RunFuncOnDelay.run(() => SendRecieveMessage.sendUnsendFiles(clientConnect.lastPage, false),false,1000);
						}

					}

				}
            });
        }

        /// <summary>
        /// Handles a recipient's seen report for a message the server holds. Setting Changes to
        /// Delievery first means that when the sender's copy of this notice completes,
        /// MessageDelieveryServer takes its Delievery branch and deletes the Seen row.
        /// </summary>
        private static async void MessageSeenServer(IdataModelCore data)
        {
            Guid code = data.Code;
            Message Rmess = await new Message().ReadCode(code);
            if (Rmess != null)
            {
                Rmess.Changes = NewChanges.Delievery;
                Rmess.isDeliverd = DeliveryType.Seen;
                await Rmess.Edit();
                await Task.Delay(100);
                // Stores Seen and notifies the sender's text link, if that link is connected.
                SetupDelievery(Rmess, DeliveryType.Seen);

            }
        }

        /// <summary>
        /// Called with the log of a server-side send. For a finished send it advances the stored
        /// message's delivery state. For a file being prepared it starts saving the incoming file
        /// under a path built from the code.
        /// </summary>
        public static async void MessageDelieveryServer(ILogModel<OrderDataModel> log, ITCPClientModel Client)
        {
            if (log.State == LogState.Done)
            {
                Guid code = log.Data.Code;
                Message Rmess = await new Message().ReadCode(code);
                if (Rmess != null)
                {
                    // First completion, from the recipient: the row moves to Changes Delievery,
                    // and the check below then makes SetupDelievery overwrite Sent with Deliverd
                    // and notify the sender.
                    if (Rmess.Changes == NewChanges.Message)
                    {
                        Rmess.isDeliverd = DeliveryType.Sent;
                        Rmess.Changes = NewChanges.Delievery;
                        await Rmess.Edit();
                        await Task.Delay(100);
                    }
                    else
                    if (Rmess.Changes == NewChanges.Delievery)
                    {
                        if (Rmess.isDeliverd == DeliveryType.NotRecieved)
                            Rmess.isDeliverd = DeliveryType.Deliverd;



                        Rmess.Changes = NewChanges.None;
                        if (Rmess.isDeliverd == DeliveryType.Seen)
                            await Rmess.Delete();
                        else
                            await Rmess.Edit();
                    }

                    // Only the first step still has a pending change here, so each message
                    // produces exactly one Deliverd notice through this path.
                    if (Rmess.Changes != NewChanges.None)
                        SetupDelievery(Rmess, DeliveryType.Deliverd);
                }
            }
            else if (log.State == LogState.FilePrepairing)
            {
                IOrderModelReturn order = log.readData().getModel();

             // The save path is built from the code, the file name and the file format carried in
             // the logged order; a missing name or format key throws here.
             string path =    SavePath.getPathTosave(log.Data.Code.ToString(), order.Order[OrderType.FileName], order.Order[OrderType.FileFormat]);

                Log.Getlogclass().SaveFile(path, log.Data.Code, Client);
            }
        }
        /// <summary>
        /// Stores the delivery type, then looks up the sender's Text link by the sender's
        /// connection code. If no connected link exists, nothing is sent and the row keeps its
        /// Changes value, so haveNewServer can send the notice later.
        /// </summary>
        private static async void SetupDelievery(Message Rmess, DeliveryType deliveryType)
        {
            Rmess.isDeliverd = deliveryType;
            await Rmess.Edit();
            Person Person = new Person().Read(Rmess.fk_person_sender_id);
            ITCPClientModel Connection = TCPclientConnect.getClientClass().getClient(Person.ConnectionCode).Where(m => m.config.ConnectionType == ConnectionType.Text).FirstOrDefault();
            if (Connection != null)
                if (Connection.isConnected)
                {
                    Dictionary<OrderType, string> dic = new Dictionary<OrderType, string>();
                    dic.Add(OrderType.MessageId,Rmess.ID.ToString());
                    // This format has two fractional digits; for example 14:05:09.123 is sent as
                    // "14:05:09.12". The client parses it back with the same pattern and
                    // InvariantCulture.
                    dic.Add(OrderType.RecieveTime, Rmess.RecieveTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.ff"));
                    // The delivery type goes out as its integer text, which GetRealMessage on the
                    // client turns back into the enum.
                    dic.Add(OrderType.MessageType,((int)deliveryType).ToString());

                    sendDone(OrderType.MessageDelivery, Connection, Rmess.ID, dic);

                }
        }

        /// <summary>
        /// Client-side callback for a finished or preparing transfer under a message's code. A
        /// finished send either advances the call state or the message's delivery state. A
        /// preparing file marks the row as Downloading and starts saving the file.
        /// </summary>
        public static async void MessageDelieveryClient(ITCPClientModel client,ILogModel<OrderDataModel> log)
        {
            Guid code = log.Data.Code;
            if (log.State == LogState.Done)
            {


                RecievedMessage Rmess = new RecievedMessage().ReadCode(code);
                if (Rmess != null)
                {

                    // A call notice is handled only when a row exists under its code. It goes to
                    // SetDeliveryCall as Calling, and the message row is not touched.
                    if (log.Data.isCall)
                    {
                        IOrderModelReturn order = log.readData(true).getModel();
                        CallFunctions.GetClass().SetDeliveryCall(AnswerType.Calling,order);
                    }
                    else
                    {
                        if (Rmess.sendType == SendType.Sended)
                        {
                            // A sent message moves from NotRecieved to Sent only once; later
                            // completions of the same code leave it unchanged.
                            if (Rmess.deliveryType == DeliveryType.NotRecieved)
                            {
                                Rmess.deliveryType = DeliveryType.Sent;
                                IOrderModelReturn order = log.readData(true).getModel();
                                // The receive time is read from the logged order in the same text
                                // format that the server writes.
                                Rmess.RecieveTime = DateTime.ParseExact(order.Order[OrderType.RecieveTime], "yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture);
                                await Rmess.Edit();

                                Dictionary<OrderType, string> data = new Dictionary<OrderType, string>();
                                // The UI is told through a Seen order carrying "T" and the message
                                // id, the same shape MessageDelveryAnswerClient sends.
                                data.Add(OrderType.goodOrBad, "T");
                                data.Add(OrderType.MessageId, code.ToString());
                                IOrderModelReturn frontOrder = new OrderModelReturn(OrderType.Seen, data);
                                frontUpdate(frontOrder);

                            }
                        }
                        else if (Rmess.sendType == SendType.Recieved)
                        {
                            // For a received message, the finished send is taken as the seen
                            // report going out, so the row moves from Recieved to Seen.
                            if (Rmess.deliveryType == DeliveryType.Recieved)
                            {
                                Rmess.deliveryType = DeliveryType.Seen;
                                await Rmess.Edit();
                            }

                        }
                    }
                }
            }
            else if (log.State == LogState.FilePrepairing)
            {
				ILog logC = Log.Getlogclass();
                IOrderModelReturn order = log.readData().getModel();
                RecievedMessage Rmess = new RecievedMessage().ReadCode(code);
                FileDetail fd =  new FileDetail().toModelI(Rmess.Message);
                fd.state = LogState.FilePrepairing;
                // The file is marked Locked when the announced format equals
                // StaticValues.lockformat; otherwise it is None.
                fd.lockS = order.Order[OrderType.FileFormat] == StaticValues.lockformat ? lockStatus.Locked : lockStatus.None;
                Rmess.deliveryType = DeliveryType.Downloading; // the download starts: FileLogNoties tells it from an upload
                Rmess.Message = fd.toJasonI(fd);

                await Rmess.Edit();

             
                // The file is saved to the local name already stored in the detail, under the same
                // code.
                logC.SaveFile(fd.LoaclName,log.Data.Code, client);


            }

        }

        /// <summary>
        /// Applies the server's MessageDelivery notice to a local message. The delivery type only
        /// moves forward by numeric enum order: a notice whose type is not above the stored one is
        /// ignored, so a late notice cannot move a message back.
        /// </summary>
        private static async void MessageDelveryAnswerClient(IOrderModelReturn order)
        {
            Guid code = GUIDMaker.parse(order.Order[OrderType.MessageId]);
            DeliveryType deliveryType = GetRealMessage<DeliveryType>(order.Order[OrderType.MessageType]);

            await Task.Delay(150);
            RecievedMessage Rmess = new RecievedMessage().ReadCode(code);
            if (Rmess != null)
            {
                 if (Rmess.deliveryType < deliveryType)
                {
                    Rmess.deliveryType = deliveryType;
                    // The receive time is optional: haveNewServer's notices omit it, while
                    // SetupDelievery's notices include it.
                    if (order.Order.ContainsKey(OrderType.RecieveTime))
                        Rmess.RecieveTime = DateTime.ParseExact(order.Order[OrderType.RecieveTime], "yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture);
                    await Rmess.Edit();
                    Dictionary<OrderType, string> data = new Dictionary<OrderType, string>();
                    data.Add(OrderType.goodOrBad, "T");
                    data.Add(OrderType.MessageId, code.ToString());
                    IOrderModelReturn frontOrder = new OrderModelReturn(OrderType.Seen, data);
                    MessageProccess.frontUpdate(frontOrder);
                }
            }
        }


        /// <summary>
        /// Answers a connection order. With a userId key, the link must belong to that user, and
        /// isAuthorized sends the error itself when it does not. Without the key, the reply is Done
        /// with no check.
        /// </summary>
        private static async void ConnectServer(IOrderModelReturn data, ITCPClientModel client)
        {
            if (data.Order.ContainsKey(OrderType.userId))
            {
                int userid = -1;
                int.TryParse(data.Order[OrderType.userId], out userid);
                if (userid != -1)
                {

                    Person user = await isAuthorized(client.ConnectionCode, OrderType.Order, client, userid);
                    if (user != null)
                        sendDone(OrderType.Order, client);
                }
                else
                    sendError(OrderType.Order, ErrorMessage.Unauthorized, client);
            }
            else
                sendDone(OrderType.Order, client);

        }

        /// <summary>
        /// Changes the number, sex and password of the account that matches the lowercased name and
        /// the current password sent under PassworSend. Both of its replies use the SignUp order
        /// type, so the client receives them as sign-up replies.
        /// </summary>
        private static async void EditProfileServer(IOrderModelReturn data, ITCPClientModel client)
        {
			string personString = data.Order[OrderType.User];
			Person person = JasonModels<Person>.toModel(personString);

			person.UserName = person.UserName.ToLower();

			person.isServer = true;

			Person exits = new Person()
			{
				UserName = person.UserName,
				isServer = true,
				Password = data.Order[OrderType.PassworSend]
			};


			exits = exits.exitsUser();
			if (exits == null)
			{
				sendError(OrderType.SignUp, ErrorMessage.Password_is_incorrect, client);
				return;
			}
            else
            {
				// The number and the new password are stored after encryption with
				// PassHash.EncryptString.
				exits.Number = DBModels.PassHash.EncryptString(person.Number);
				exits.Sex = person.Sex;
				exits.Password = DBModels.PassHash.EncryptString(person.Password); 

				Person edited = await exits.Edit();

				if(edited != null)
				{

					// Serializes the edited row, not the incoming person, so the reply carries the
					// values as they were just assigned above, including the encrypted ones.
					string PersonDB = person.toJasonI(exits);
					Dictionary<OrderType, string> otherData = new Dictionary<OrderType, string>();
					otherData.Add(OrderType.User, PersonDB);
					sendDone(OrderType.SignUp, client, default(Guid), otherData);
				}
				else 
				{
					sendError(OrderType.SignUp, ErrorMessage.Error_while_adding_User, client);

				}

			}

		}

		/// <summary>
		/// Registers a new account. The name is lowercased before the duplicate check and the save,
		/// and SignInServer lowercases names the same way, so names differing only in case refer to
		/// the same account.
		/// </summary>
		private static async void SignUpServer(IOrderModelReturn data, ITCPClientModel client)
        {
            string personString = data.Order[OrderType.User];
            Person person = JasonModels<Person>.toModel(personString);

            person.UserName = person.UserName.ToLower();

            person.isServer = true;
            bool exits = person.duplicateUser();
            if (exits == true)
            {
                sendError(OrderType.SignUp, ErrorMessage.Douplicate_User_Founded, client);
                return;
            }
            else
            {
                person.isServer = true;
                bool res = await person.SaveNewPerson();
                if (res == false)
                {
                    sendError(OrderType.SignUp, ErrorMessage.Error_while_adding_User, client);
                    return;
                }
                else
                {
                    // The reply carries the person as saved, which may now include values set by
                    // SaveNewPerson.
                    string PersonDB = person.toJasonI(person);
                    Dictionary<OrderType, string> otherData = new Dictionary<OrderType, string>();
                    otherData.Add(OrderType.User, PersonDB);
                    sendDone(OrderType.SignUp, client, default(Guid), otherData);

                }
            }
        }

        /// <summary>
        /// Signs in the account found by exitsUser for the lowercased name. Number acts as an extra
        /// match: a null number skips that check, but a different non-null number is refused. The
        /// reply returns the connection code as the token, together with the user id.
        /// </summary>
        private static async void SignInServer(IOrderModelReturn data, ITCPClientModel client)
        {
            string personString = data.Order[OrderType.User];
            Person person = JasonModels<Person>.toModel(personString);

            person.UserName = person.UserName.ToLower();
            person.isServer = true;

            Person exits = person.exitsUser();
            if (exits == null)
            {
                sendError(OrderType.SignIn, ErrorMessage.Unauthorized, client);
                return;
            }
            if (person.Number != exits.Number)
                if (person.Number != null)
                {
                    sendError(OrderType.SignIn, ErrorMessage.Unauthorized, client);
                    return;
                }
            // Reaching this point with different numbers means the sent number was null. Such a
            // sign-in is refused while the account is marked logged in. With an equal number, the
            // flag is simply cleared and the login repeats: for example, Number "A" against a
            // logged-in "A" proceeds.
            if (exits.isLogedIn && person.Number != exits.Number)
            {
                sendError(OrderType.SignIn, ErrorMessage.User_is_already_in, client);
                return;
            }
            if (exits.isLogedIn)
            {
                exits.isLogedIn = false;

            }
            {

                // The token returned is the new ConnectionCode; isAuthorized later accepts a link
                // only when its code equals this value.
                Person loggedIn = await exits.Login(true);
                if (loggedIn == null)
                {
                    sendError(OrderType.SignIn, ErrorMessage.Error_while_LogingIn, client);
                    return;
                }
                else
                {


                    Dictionary<OrderType, string> otherData = new Dictionary<OrderType, string>();
                    otherData.Add(OrderType.Token, loggedIn.ConnectionCode.ToString());
                    otherData.Add(OrderType.userId, loggedIn.ID.ToString());

                    sendDone(OrderType.SignIn, client, default(Guid), otherData);
                }
            }



        }

        /// <summary>
        /// Signs out only the link whose code matches the user's stored code. A fresh code from
        /// GUIDMaker replaces the old one, so the old token no longer passes isAuthorized. A
        /// missing or non-numeric userId makes int.Parse throw.
        /// </summary>
        private static async void SignOutServer(IOrderModelReturn data, ITCPClientModel client)
        {

            int personId = int.Parse(data.Order[OrderType.userId]);
            Person person = new Person();
            person.isServer = true;

            person = person.Read(personId);
            if (person != null && person.ConnectionCode != client.ConnectionCode)
                person = null;
            if (person != null)
            {

                if (person.isLogedIn == true)
                {

                    person.isLogedIn = false;

                    person.ConnectionCode = GUIDMaker.make();
                    await person.Edit();

                }

                sendDone(OrderType.SignOut, client);

            }
            else
            {
                sendError(OrderType.SignOut, ErrorMessage.Unauthorized, client);
            }

        }


        /// <summary>
        /// User search. It needs both a userId and a keyword key. A keyword of 3 characters or
        /// fewer, such as "abc", gets an Unauthorized error, while "abcd" searches; when either key
        /// is missing, no reply is sent at all.
        /// </summary>
        private static async void AllUserserver(IOrderModelReturn data, ITCPClientModel client)
        {
            if (data.Order.ContainsKey(OrderType.userId))
                if (data.Order.ContainsKey(OrderType.keyword))
                    if (data.Order[OrderType.keyword].Length > 3)
                    {
                        int uid = -1;
                        int.TryParse(data.Order[OrderType.userId], out uid);
                        if (uid != -1)
                        {
                            Person person = await isAuthorized(client.ConnectionCode, OrderType.Allusers, client, uid);
                            if (person != null)
                            {



                                person.isServer = true;
                            // The requester's own id is passed along with the keyword, and the
                            // list goes back as JSON under the User key.
                            List<PerosnShort> persons = new PerosnShort().readLikeUsers(data.Order[OrderType.keyword], person.ID);
                            string personString = JasonModels<List<PerosnShort>>.toJason(persons);
                                Dictionary<OrderType, string> otherData = new Dictionary<OrderType, string>();
                                otherData.Add(OrderType.User, personString);

                                sendDone(OrderType.Allusers, client, default(Guid), otherData);
                                return;
                            }

                        }
                    }
                    else
                        sendError(OrderType.Allusers, ErrorMessage.Unauthorized, client);

        }
        /// <summary>
        /// Profile lookup. otherId must be the id of the user on this link, and userId is the user
        /// looked up, the same roles MakeFakeUser uses when it sends this order. Only the ID, sex
        /// and name are returned, and no reply is sent when the user is not found.
        /// </summary>
        private static async void UserInfoserver(IOrderModelReturn data, ITCPClientModel client)
        {

            if (data.Order.ContainsKey(OrderType.otherId))
            {
                int id = int.Parse(data.Order[OrderType.otherId]);
                Person person = await isAuthorized(client.ConnectionCode, OrderType.User, client, id);
                if (person != null)
                {
                    int uid = int.Parse(data.Order[OrderType.userId]);
                    person.isServer = true;
                    Person user = person.ReadForSend(uid);
                    if (user == null)
                        return;

                    PerosnShort shortPerson = new PerosnShort()
                    {
                        ID = user.ID,
                        sex = user.Sex,
                        UserName = user.UserName
                    };
                    string personString = JasonModels<PerosnShort>.toJason(shortPerson);
                    Dictionary<OrderType, string> otherData = new Dictionary<OrderType, string>();
                    otherData.Add(OrderType.User, personString);
                    sendDone(OrderType.User, client, default(Guid), otherData);
                }
            }


        }


        /// <summary>
        /// Stores and forwards a text message. It requires a non-empty payload, a userFrom that
        /// passes isAuthorized on this link, and a userTo. Both persons must exist, have no block
        /// between them, and have isServer set before sendMessagetoUser runs.
        /// </summary>
        private static async void Messageserver(IdataModelCore data, IOrderModelReturn order, ITCPClientModel client, ConnectionType connectionType)
        {

            if (data.Data != null)
                if (data.Data.Length > 0)
                {
                    int uid = -1;

                    int sid = -1;
                    string Suserid = order.Order[OrderType.userFrom];
                    int.TryParse(Suserid, out sid);

                    string userid = order.Order[OrderType.userTo];
                    int.TryParse(userid, out uid);
                    if (sid != -1)
                        if (uid != -1)
                        {
                            Person person = await isAuthorized(client.ConnectionCode, OrderType.User, client, sid);
                            if (person != null)
                            {


                                person.isServer = true;


                                // Recipient id 1 is handled on the server itself: only the text
                                // "show files", in any letter case, gets an answer, namely the
                                // server's file list; any other message to id 1 is dropped.
                                if (uid == 1)
                                {
                                    if (order.Order.ContainsKey(OrderType.textMessage))
                                        if (order.Order[OrderType.textMessage].ToLower() == "show files")
                                        {
                                            SendServersFile(client);
                                            return;
                                        }
                                    return;
                                }


                                Person receiver = new Person().Read(uid);
                                Person sender = new Person().Read(sid);

                                if (receiver != null)
                                    if (sender != null)
                                        if (!receiver.isBlockBetween(receiver, sender))
                                            if (receiver.isServer)
                                                if (sender.isServer)
                                                    sendMessagetoUser(data, receiver,sender.ID, connectionType);

                            }


                        }
                }
        }


        /// <summary>
        /// Starts sending a file from the server folder to an authorized user. Every failure ends
        /// in a RequestFile error that carries the transfer code as MessageId, which
        /// RequestFileClient uses to reset that message's file state.
        /// </summary>
        private static async void sendFileServer(IOrderModelReturn data, ITCPClientModel client, Guid Code)
        {
            int userid = -1;
            int.TryParse(data.Order[OrderType.userId], out userid);
            // The link's currentError is set to a description of the request, with address, port
            // and code, before any check is made.
            client.currentError = string.Format("new File Req: {0}:{1}-{2}", client.config.ip, client.config.port, Code);

            if (userid != -1)
            {
                Person person = await isAuthorized(client.ConnectionCode, OrderType.RequestFile, client, userid);
                if (person != null)
                {





                    string fn = data.Order[OrderType.FileName];
                    string path = SavePath.getServerPath(fn);
                    if (File.Exists(path))
                    {

                        FileInfo fileInfo = new FileInfo(path);
                        // The file's length and the request's code go to the log, which runs the
                        // actual transfer on this link.
                        Log.Getlogclass().preparingFile(client, FileType.File, path, "", fileInfo.Length, Code, "", "");
                        return;
                    }

                    sendError(OrderType.RequestFile, ErrorMessage.File_not_found, client,Code.ToString());
                    return;
                }
            }

            sendError(OrderType.RequestFile, ErrorMessage.Unauthorized, client, Code.ToString());
        }

        /// <summary>
        /// Replays what is pending for an authorized user. Rows still in the Message state are
        /// re-sent through SendMessagePerson. Rows in the Delievery state become a MessageDelivery
        /// notice on this link.
        /// </summary>
        public static async void haveNewServer(IOrderModelReturn data, ITCPClientModel client)
        {
            int userid = -1;
            int.TryParse(data.Order[OrderType.userId], out userid);
            if (userid != -1)
            {
                Person person = await isAuthorized(client.ConnectionCode, OrderType.HaveNew, client, userid);
                if (person != null)
                {
                    person.isServer = true;
                    await Task.Run(async () =>
                    {
                        var messeges = await new Message().ReadWithTo(person.ID);


                        // The waits pace the sends: with 10 rows, at least 150 + 10 × 150 = 1650
                        // ms pass before the last one is sent.
                        await Task.Delay(150);
                        foreach (var m in messeges)
                        {
                            await Task.Delay(150);
                            if (m.Changes == NewChanges.Message)
                            {
                                // The message is rebuilt from the bytes that sendMessagetoUser
                                // stored, so the resent copy keeps the server time stamped on its
                                // first send.
                                IdataModelCore coremes = DataModelImporterCore<IdataModelCore>.setWithByte(m.DataCore, m.DataCore.Length, true);
                                SendMessagePerson(coremes, person, ConnectionType.Text);
                            }
                            else
                            if (m.Changes == NewChanges.Delievery)
                            {

                                Dictionary<OrderType, string> dic = new();
                                dic.Add(OrderType.MessageId, m.ID.ToString());
                                dic.Add(OrderType.MessageType, ((int)m.isDeliverd).ToString());

                                sendDone(OrderType.MessageDelivery, client, m.ID, dic);
                            }
                        }


                    }
                    );


                }
            }

        }
        /// <summary>
        /// Status query. otherId is the asker, who must own this link, and userId is the user being
        /// asked about; no reply is sent when a block exists between them. After the reply, the
        /// same order is reused to replay the asker's pending messages.
        /// </summary>
        public static async void LastSeenServer(IOrderModelReturn data, ITCPClientModel client)
        {
            int userid = -1;
            int.TryParse(data.Order[OrderType.otherId], out userid);
            if (userid != -1)
                if (data.Order.ContainsKey(OrderType.userId))
                {
                    Person person = await isAuthorized(client.ConnectionCode, OrderType.HaveNew, client, userid);
                    if (person != null)
                    {
                        person.isServer = true;
                        await Task.Run(async () =>
                        {
                            int LastSeenUser = -1;
                            int.TryParse(data.Order[OrderType.userId], out LastSeenUser);
                            if (LastSeenUser != -1)
                            {
                                Person lsperson = person.Read(LastSeenUser);
                                if (lsperson != null)
                                    if (!lsperson.isBlockBetween(lsperson, person))
                                    {
                                        // Presence is the number of connected links under the
                                        // user's connection code, so any connected link counts as
                                        // Online. Id 1 is counted as one link, so it is always
                                        // reported Online.
                                        int connectedCount = 0;
                                        if(lsperson.ID != 1)
                                            connectedCount = TCPclientConnect.getClientClass().getClient(lsperson.ConnectionCode).Where(m => m.isConnected).Count();
                                        else
                                            connectedCount = 1;
                                        Dictionary<OrderType, string> res = new () {
                                            { OrderType.userId, LastSeenUser.ToString() },
                                            { OrderType.Sex, ((int)lsperson.Sex).ToString() },
                                            { OrderType.Time, lsperson.LastOnline.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.ff") }
                                        };
                                        if (connectedCount == 0)
                                        {
                                            res.Add(OrderType.UserState, ((int)UserState.Offline).ToString());
                                        }
                                        else
                                        {
                                            res.Add(OrderType.UserState, ((int)UserState.Online).ToString());
                                        }
                                        await Task.Delay(100);
                                        sendDone(OrderType.LastSeen, client, default(Guid), res);

										await Task.Delay(400);
										// The shared order is modified in place, so from here on
										// its userId holds the asker's id, which is what
										// haveNewServer expects.
										data.Order[OrderType.userId] = data.Order[OrderType.otherId];
                                        haveNewServer(data, client);
									}



                            }
                        }
                        );
                    }
                }

        }

        /// <summary>
        /// Lists the files in SavePath.Serverpath to the client as File messages from user "1", one
        /// every 350 ms, stopping once the link disconnects. These messages are not stored as
        /// Message rows, so haveNewServer never replays them. An empty folder gets a No_file_exits
        /// error after 550 ms.
        /// </summary>
        public static async void SendServersFile(ITCPClientModel client)
        {
            await Task.Run(async () =>
            {


                string[] files = Directory.GetFiles(SavePath.Serverpath);
                ITCPclient tcpClients = TCPclientConnect.getClientClass();
                if (files.Length > 0)
                {
                    foreach (var f in files)
                    {
                        FileInfo finfo = new FileInfo(f);
                        IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.Message);
                        order.setData(OrderType.textMessage, finfo.Name);
                        order.setData(OrderType.mediaType, MediaType.File.ToString());
                        order.setData(OrderType.ConnectionType, ConnectionType.File.ToString());
                        order.setData(OrderType.Time, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ff"));
                        order.setData(OrderType.userFrom, "1");

                        order.setData(OrderType.fileSize, finfo.Length.ToString());

                        IdataModelCore data = order.ClassExporter.getDataModelByte(dataType.Order);
                        data.Code = GUIDMaker.make(); // the client keeps each file message by its code
                        await Task.Delay(350);
                        if (client.isConnected == false)
                        {
                            break;
                        }
                        tcpClients.sendMessage(client, data);

                    }

                }
                else
                {
                await Task.Delay(550);
                    sendError(OrderType.RequestFile, ErrorMessage.No_file_exits, client);


                }

            }
            );

        }



		/// <summary>
		/// Relays the notice when the order type's name contains "Call", which holds for each of
		/// the five call notices routed here; SendTo decides which of ByU or ToU receives it.
		/// </summary>
		private static void SendDeliveryCallServer(IOrderModelReturn data, Guid code, OrderType CallType, OrderType SendTo, ITCPClientModel client)
		{

            if(data.OrderType.ToString().Contains("Call"))
            {
                SendMessageBetweenClients(data, code, CallType, SendTo, client);
            }
           
		}

		/// <summary>
		/// Checks a password for the account with the given id. Id 1 and unknown ids are refused. A
		/// match returns the account's sex and stored number, and every other path ends in
		/// Password_is_incorrect.
		/// </summary>
		private static void PasswordCheckServer(IOrderModelReturn data, ITCPClientModel client)
		{

			int uid = -1;
            int.TryParse(data.Order[OrderType.userId], out uid);


            if(uid != -1)
            {
                var p = new Person().Read(uid);
                if(p != null)
                {
                    if (p.ID != 1)
                    {
                        p.isServer = true;
                        p.Password = data.Order[OrderType.Password];
                        var Serverperson = p.exitsUser();
                        if (Serverperson != null)
                        {
                            Dictionary<OrderType, string> answer = new() { { OrderType.Sex, ((int)Serverperson.Sex).ToString() }, { OrderType.Number, Serverperson.Number } };
                            sendDone(OrderType.PassworSend, client, Guid.Empty, answer);

                            return;
                        }
                    }
                }
            }



			sendError(OrderType.PassworSend, ErrorMessage.Password_is_incorrect, client);
		}

		/// <summary>
		/// Relays a call or presence notice to the user named under SendTo, using that user's Text
		/// link. Id 1, unknown users and users without a text link are skipped without any reply.
		/// </summary>
		private static void SendMessageBetweenClients(IOrderModelReturn data, Guid code, OrderType CallType,OrderType SendTo, ITCPClientModel client)
		{

			int uid = -1;
            int.TryParse(data.Order[SendTo], out uid);
			if (uid != -1)
			{
                var p = new Person().Read(uid);
                if(p != null)
                {
                    if (p.ID != 1)
                    {
						var receiverConnection = TCPclientConnect.getClientClass().getConnectClient( p.ConnectionCode, ConnectionType.Text);
                        if(receiverConnection != null)
                        {
                            var senderKey = SendTo == OrderType.ByU ? OrderType.ToU : OrderType.ByU;
                            // Relayed only from the user signed in on this link (the order's sender).
                            if (new Person().Read(int.Parse(data.Order[senderKey]))?.ConnectionCode != client.ConnectionCode)
                                return;
                            // BeginCall registers the pair of links with CallRouting, and
                            // CallDecline removes the pair.
                            if(CallType == OrderType.BeginCall)
                            {
                                CallRouting.getClass().SetRoutDic(client, receiverConnection);
                            }else
                            if(CallType == OrderType.CallDecline)
                            {
								CallRouting.getClass().RemoveRoutDic(client, receiverConnection);
							}
							// ByU is set to the receiver and ToU to the sender, so the receiving
							// client always finds the other party in ToU. For example, user 5
							// sending BeginCall with ByU 5 and ToU 9 reaches user 9 as ByU 9 and
							// ToU 5.
							Dictionary<OrderType, string> d = new () { { OrderType.ByU, uid.ToString() }, { OrderType.ToU, data.Order[senderKey] } };
							if (data.Order.ContainsKey(OrderType.UserState))
								d.Add(OrderType.UserState, data.Order[OrderType.UserState]);
                            sendDone(CallType, receiverConnection, code, d);
                        }
                    }

                }

			}

 

        }

        /// <summary>
        /// Forwards a call request from the authorized user in ByU to the user in ToU, skipping id
        /// 1 and blocked pairs. It is sent with isCall and the call code on the callee's Text link,
        /// and when that link is missing the caller gets no answer.
        /// </summary>
        private static async void SendCallServer(IOrderModelReturn data, ITCPClientModel client ,Guid code)
        {
			int userid = -1;
			int.TryParse(data.Order[OrderType.ByU], out userid);

			if (userid != -1)
            {
                if(data.Order.ContainsKey(OrderType.ToU))
                {
					Person person = await isAuthorized(client.ConnectionCode, OrderType.CallRequest, client, userid);
					if (person != null)
					{
						person.isServer = true;
						await Task.Run(() =>
						{
							int uid = -1;
							int.TryParse(data.Order[OrderType.ToU], out uid);
							if (uid != -1)
							{
								var p = person.Read(uid);
								if (p != null)
								{
									if (p.ID != 1)
									{
										if(!person.isBlockBetween(p, person))
										{
                                            var receiverConnection = TCPclientConnect.getClientClass().getConnectClient(p.ConnectionCode, ConnectionType.Text);
                                            if (receiverConnection != null)
                                            {
                                                Dictionary<OrderType, string> d = new Dictionary<OrderType, string>() { { OrderType.ByU, userid.ToString() }, { OrderType.ToU, uid.ToString() } };
                                                sendDone(OrderType.CallRequest, receiverConnection, code, d, true);
                                            }

                                        }
									}

								}

							}

						});

					}
				}
				



			}
        }


        /// <summary>
        /// Blocks or unblocks userTo for the authorized userId: blockState "T" blocks, and any
        /// other value unblocks. Success echoes userTo and blockState under a new Guid, which makes
        /// sendDone send it as a logged, coded message.
        /// </summary>
        private static async void BlockUserServer(IOrderModelReturn data, ITCPClientModel client)
        {

			if (data.Order.ContainsKey(OrderType.userId))
			{

				int userid = -1;
				int touser = -1;
				int.TryParse(data.Order[OrderType.userId], out userid);
				int.TryParse(data.Order[OrderType.userTo], out touser);
				if (userid != -1 && touser != -1)
					{
						Person user = await isAuthorized(client.ConnectionCode, OrderType.Order, client, userid);
						if (user != null)
						{
                            bool isBlocking = data.Order[OrderType.blockState] == "T";
                            Person res;
                            if(isBlocking)
                                res = await new Person().Read(userid).setAUserBlock(touser);
							else
								res = await new Person().Read(userid).removeAUserBlock(touser);

							if (res == null)
                                sendError(OrderType.BlockAUser, ErrorMessage.Error_while_adding_User, client);
											else
                            {
                                var dic = new Dictionary<OrderType, string> { { OrderType.userTo, touser.ToString() }, { OrderType.blockState, data.Order[OrderType.blockState] } };
                                sendDone(OrderType.BlockAUser, client, Guid.NewGuid(), dic);
                            }



						}

					}
				else
					sendError(OrderType.Order, ErrorMessage.Unauthorized, client);
			}
			else
				sendDone(OrderType.Order, client);

		}


		/// <summary>
		/// Returns the authorized user's block list as JSON under BlockList. When the list is empty
		/// the value is an empty string rather than "[]", so the client must accept both forms.
		/// </summary>
		private static async void BlockUserListServer(IOrderModelReturn data, ITCPClientModel client)
		{

			if (data.Order.ContainsKey(OrderType.userId))
			{

				int userid = -1;
				int.TryParse(data.Order[OrderType.userId], out userid);
				if (userid != -1)
				{
					Person user = await isAuthorized(client.ConnectionCode, OrderType.Order, client, userid);
					if (user != null)
					{						
							string blockedUser = "";
							List<Person> persons = await new Person().Read(userid).getBlockPersonList();
							if (persons.Count > 0)
							{
								List<PerosnShort> Pshort = new PerosnShort().PersonToShort(persons);
								blockedUser = JasonModels<List<PerosnShort>>.toJason(Pshort);
							}


						var dic = new Dictionary<OrderType, string> { { OrderType.BlockList,blockedUser } };
						 sendDone(OrderType.BlockList, client, Guid.NewGuid(), dic);

					}

				}
				else
					sendError(OrderType.Order, ErrorMessage.Unauthorized, client);
			}
			else
				sendDone(OrderType.Order, client);

		}
		/// <summary>
		/// Hands the connect reply to clientConnect first. When the reply is a failure carrying
		/// Unauthorized, all local persons, messages and the LastPage table are deleted before the
		/// UI is told; successful replies are not sent to the UI.
		/// </summary>
		private static async void ConnectClient(IOrderModelReturn data, ITCPClientModel client)
        {
            clientConnect.ConnectionResault(data);
            if (data.Order[OrderType.goodOrBad] == "F")
            {
              // The error arrives as the enum's integer text, as sendError writes it, so it is
              // compared against the same form.
              if(data.Order[OrderType.Error] == ((int)ErrorMessage.Unauthorized).ToString())
                {
                    await new Person().DelAllPersonsAndMessages();
                    await new LastPage().DeleteAllTable();
                }

                frontUpdate(data);
            }

        }
        /// <summary>
        /// A successful sign-out deletes all local persons, messages and the LastPage table before
        /// the UI is told; a failed one only reaches the UI.
        /// </summary>
        private static async void SignOutClient(IOrderModelReturn data, ITCPClientModel client)
        {
            if (data.Order[OrderType.goodOrBad] == "F")
            {
                frontUpdate(data);
            }
            else
            {
              await new Person().DelAllPersonsAndMessages();
                    await new LastPage().DeleteAllTable();



                frontUpdate(data);



            }

        }

        private static void AllUserClient(IOrderModelReturn data, ITCPClientModel client)
        {
            frontUpdate(data);
        }
       
        /// <summary>
        /// Stores a message pushed by the server. It drops copies whose userFrom is the signed-in
        /// user or whose userTo is someone else. A row is created under the server's code as the
        /// message id, and the UI is notified, or a notification is raised when the UI is not
        /// reached.
        /// </summary>
        private static async void NewMessageClient(IOrderModelReturn data, ITCPClientModel client, Guid code)
        {

            LastPage lpage = clientConnect.lastPage;
            FileDetail fd = null;
            // A missing or non-numeric userFrom throws here, before either guarded check.
            int serverid = int.Parse(data.Order[OrderType.userFrom]);

            try
            {
                if (serverid == lpage.userID)
                    return;
            }
            catch { }
            try
            {
                int toID = int.Parse(data.Order[OrderType.userTo]);
                if (toID != lpage.userID)
                    return;
            }
            catch { }
            {
                Person person = new Person().readByserverid(serverid);
                // An unknown sender gets a placeholder row, and MakeFakeUser also asks the server
                // for the real profile to fill it in.
                if (person == null)
                {
                    person = await MakeFakeUser(serverid);
                }
                
                MediaType mtype = GetRealMessage<MediaType>(data.Order[OrderType.mediaType]);
                // A caller's update of a call that never began (CallFunctions.EndCall): a callee that
                // holds the call keeps its own row; one that was not reached stores a missed call.
                bool missedCall = mtype == MediaType.Text && data.Order[OrderType.textMessage] == OrderType.UpdateChatinBackRecieve.ToString();
                if (missedCall)
                {
                    if (new RecievedMessage().ReadCode(code) != null)
                        return;
                    // The text becomes a CallModel JSON with IncomingCalling and the current local
                    // time as both start and end, so the row reads as a call entry.
                    mtype = MediaType.AudioCall;
                    data.Order[OrderType.textMessage] = CallModel.toJason(new CallModel() { answerType = AnswerType.IncomingCalling, StartTime = DateTime.Now, EndTime = DateTime.Now });
                }
                // Every media type whose name contains "File" is stored with a FileDetail JSON in
                // place of the plain file name. The detail records the local path, the size, the
                // lock status and whether the file is already on disk.
                if (mtype.ToString().Contains("File"))
                {
                    string name = data.Order[OrderType.textMessage];
                    string replay = data.Order.ContainsKey(OrderType.replayCode) ? data.Order[OrderType.replayCode] : null;
                    long size = long.Parse(data.Order[OrderType.fileSize]);
                    fd = new FileDetail()
                    {
                        LoaclName = SavePath.getPath(name),
                        Size = size,
                        Reply = replay
                    };
                    string fformat = Path.GetExtension(name);
					// Audio and voice files go to the voice path, unlocked, with the show name
					// from ShowFile. Other files are locked by extension and get a name built from
					// the name and size.
					if (mtype == MediaType.AudioFile || mtype == MediaType.VoiceFile)
					{
                        fd.LoaclName = SavePath.getVoicePath(name);
						fd.lockS = lockStatus.None;
                        fd.ShowName = data.Order[OrderType.ShowFile];
					}
					else
					{
						fd.lockS = fformat != StaticValues.lockformat ? lockStatus.None : lockStatus.Locked;
						fd.ShowName = SavePath.getCorrectName(name, size);
					}
                    // A file already present with the same size is marked Downloaded, which also
                    // keeps auto-download from fetching it again.
                    if (SavePath.isFileExits(fd.LoaclName, fd.Size))
                        fd.Requestedstate = LogState.Downloaded;
                    else
                        fd.Requestedstate = LogState.None;


                    data.Order[OrderType.textMessage] = fd.toJasonI(fd);

                }




                RecievedMessage newMesseage = new RecievedMessage()
                {
                    Message = data.Order[OrderType.textMessage],
                    RecieveTime = DateTime.ParseExact(data.Order[OrderType.Time], "yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture),
                    fk_userReciever_rm_id = person.ID,
                    ID = code,
                    deliveryType = missedCall ? DeliveryType.MissedCall : DeliveryType.Recieved,
                    MessageType = GetRealMessage<ConnectionType>(data.Order[OrderType.ConnectionType]),
                    mediaType = mtype,
                    sendType = SendType.Recieved




                };
                // The row is keyed by the server code, so a repeated push makes Add fail. The row
                // is then edited with the new content, and the UI is not notified because res
                // stays false.
                bool res = await newMesseage.Add();
                if (res == false)
                {
                    await newMesseage.Edit();
                    data.OrderType = OrderType.Seen;
                }


                // Auto-download runs only when it is enabled, the size is within MaxSize and the
                // file is missing. For example, with MaxSize 5000000, a 4000000-byte file is
                // resumed at once.
                if (fd != null)
                    if(lpage.AutoDownload)
                        if(lpage.MaxSize >= fd.Size)
                           if (fd.Requestedstate != LogState.Downloaded)
                        {

                            newMesseage = await SendRecieveMessage.ResumeFile(code, false, lpage, newMesseage);
                        }


                if (res)
                {
                    data.Order.Add(OrderType.MessageId, code.ToString());
                    res = await frontUpdate(data);
                    // A false result means the UI was not reached (asleep, no main page, or a
                    // handler threw), so the message is announced through MessagingCenter instead.
                    if (res == false)
                    {
                        StateApp.newMessage = true;

                        MessagingCenter.Send(newMesseage, "NewMessageNotify", person);

                    }
                }





            }
        }

        /// <summary>
        /// Merges the server's profile reply into the local person with that server id. Duplicates
        /// with the same server id are removed first, and the order's userId is replaced with the
        /// local id before the UI sees it, 900 ms later.
        /// </summary>
        private static async void UserInfoClient(IOrderModelReturn data, ITCPClientModel client)
        {

            if (data.Order.ContainsKey(OrderType.User))
            {
                Person p = JasonModels<Person>.toModel(data.Order[OrderType.User]);

                p.isServer = false;

                await p.deleteSameContantByServerID(p.ID);

                Person LastPerson = p.readByserverid(p.ID);
                
                LastPerson.Sex = p.Sex;
                LastPerson.UserName = p.UserName;
                Person person = await LastPerson.Edit();
                if (person != null)
                {
                    data.Order[OrderType.userId] = person.ID.ToString();
                    await Task.Delay(900);
                    frontUpdate(data);
                }
            }
        }

        /// <summary>
        /// Applies a status reply to the local person with that server id. The UI is told only when
        /// that person is the chat currently open in SendRecieveMessage.UsertoChat, whose copy is
        /// updated as well.
        /// </summary>
        private static async void LastSeenClient(IOrderModelReturn data, ITCPClientModel client)
        {
            if (data.Order.ContainsKey(OrderType.goodOrBad))
                if (data.Order[OrderType.goodOrBad] == "T")
                    if (data.Order.ContainsKey(OrderType.UserState))
                        if (data.Order.ContainsKey(OrderType.userId))
                        {
                                int LastSeenUser = -1;
                                int.TryParse(data.Order[OrderType.userId], out LastSeenUser);
                                if (LastSeenUser != -1)
                            {
                            UserState State = GetRealMessage<UserState>(data.Order[OrderType.UserState]);

                            Person person = new Person().readByserverid(LastSeenUser);
                            if (person != null)
                            {
                                person.userState = State;
                                person.Sex = GetRealMessage<Sex>(data.Order[OrderType.Sex]);
                                person.LastOnline = DateTime.ParseExact(data.Order[OrderType.Time], "yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture);
                                    await person.Edit();
                                    if (SendRecieveMessage.UsertoChat != null)
                                        if (SendRecieveMessage.UsertoChat.serverID == LastSeenUser)
                                        {
                                            SendRecieveMessage.UsertoChat.userState = State;
                                            SendRecieveMessage.UsertoChat.LastOnline = person.LastOnline;
                                            SendRecieveMessage.UsertoChat.Sex = person.Sex;
                                            frontUpdate(data);
                                        }
                            }
                        }
                    }
        }

		/// <summary>
		/// Every RequestFile reply clears the download flag. A failure that names a message resets
		/// that message's file state and delivery state and is retyped GetFileDetail, while any
		/// other reply reaches the UI unchanged.
		/// </summary>
		private static async void RequestFileClient(IOrderModelReturn data, ITCPClientModel client)
		{

            SendRecieveMessage.isDownloading = false;
            if (data.Order[OrderType.goodOrBad] == "F")
            {
                if (data.Order.ContainsKey(OrderType.MessageId))
                {
                    Guid code = GUIDMaker.parse(data.Order[OrderType.MessageId]);
                    RecievedMessage message = new RecievedMessage().ReadCode(code);
                    FileDetail fd = JasonModels<FileDetail>.toModel(message.Message);
                    // The state is taken from disk: a file present with the recorded size is
                    // Downloaded, and otherwise the state is None.
                    if (SavePath.isFileExits(fd.LoaclName, fd.Size))
                    {
                        fd.Requestedstate = LogState.Downloaded;


					}
                    else
                    {
                        fd.Requestedstate = LogState.None;
                    }
                    if(message.sendType == SendType.Recieved)
						message.deliveryType = DeliveryType.Seen;
                    else
						message.deliveryType = fd.LastDeli;

					message.Message = JasonModels<FileDetail>.toJason(fd);

                    await message.Edit();
                    data.OrderType = OrderType.GetFileDetail;


                }
            }
            frontUpdate(data);
		}




		/// <summary>
		/// Applies a call notice only when a call is on, the code is the current call's code, and
		/// ToU, which holds the other party after the relay, equals the called user id.
		/// </summary>
		private static void DeliveryCallClient(IOrderModelReturn data, Guid code, AnswerType answerType, ITCPClientModel client)
		{
			CallFunctions CallService = CallFunctions.GetClass();
			if (CallService.OnCall)
			{
				if (code == CallService.CallingCode)
				{
					int user;
					bool res = int.TryParse(data.Order[OrderType.ToU], out user);
					if (res)
					{
						if (user == CallService.CalledUserId)
						{
							CallService.SetDeliveryCall(answerType,null);
							return;
						}

					}
				}
			}
            // A report of a call that is not (or no longer) on here is declined, so its sender ends
            // it too; a decline or an end is not answered, else two idle sides decline forever.
            if (answerType != AnswerType.Declined)
                sendDone(OrderType.CallDecline, client,code,data.Order,true);

		}

		/// <summary>
		/// Presence changes reach the UI only when ToU, the user who sent them, is the chat that is
		/// open.
		/// </summary>
		private static void UserSituationClient(IOrderModelReturn data, ITCPClientModel client)
		{
			int user;
			bool res = int.TryParse(data.Order[OrderType.ToU], out user);
			if (res)
			{
				if (SendRecieveMessage.UsertoChat != null)
					if (SendRecieveMessage.UsertoChat.serverID == user)
					{
                        frontUpdate(data);
					}
			}
		}

		/// <summary>
		/// Password, block and block list replies are forwarded to the UI unchanged.
		/// </summary>
		private static void PasswordCheckClient(IOrderModelReturn data)
		{
            frontUpdate(data);
		}

		private static void BlockAUserClient(IOrderModelReturn data)
		{
			frontUpdate(data);
		}


		private static void BlockListClient(IOrderModelReturn data)
		{
			frontUpdate(data);
		}

		/// <summary>
		/// Answers an incoming call request. A repeat of the current call's request gets
		/// RingingCall again. When no call is on and the request targets the signed-in user, the
		/// call is started, RingingCall is sent and the UI gets an IncommingCall order. Every other
		/// outcome, including an exception, falls through to BusyCall.
		/// </summary>
		private static async void RecievedCallClient(IOrderModelReturn data, ITCPClientModel client,Guid code)
        {
            try
            {
            CallFunctions CallService = CallFunctions.GetClass();
            if (CallService.OnCall && CallService.CallingCode == code)
            {
                sendDone(OrderType.RingingCall, client, code, data.Order,true);
				return;
            }

            if (!CallService.OnCall)
            {
                int user;
                bool res = int.TryParse(data.Order[OrderType.ToU], out user);
                int userFrom;
                bool resR = int.TryParse(data.Order[OrderType.ByU], out userFrom);
                if (res && resR)
                {
                    if(user == clientConnect.lastPage.userID)
                    {
                            Person person = new Person().readByserverid(userFrom);
                            // The caller may be unknown locally; a placeholder row is created so
                            // the call has a local person id and name.
                            if (person == null)
                                person = await MakeFakeUser(userFrom);
                            if (person != null)
                            {
                                res = await CallService.IncommingCall(data, code, person.ID, person.UserName);
                                if (res)
                                {
                                    sendDone(OrderType.RingingCall, client, code, data.Order, true);
                                            data.OrderType = OrderType.IncommingCall;
                                            res = await frontUpdate(data);
                                            return;
                                }
                            }
                        }

                   
                }
            }

            }
            catch { }
            try
            {
                sendDone(OrderType.BusyCall, client, code, data.Order, true);
            }
            catch { }
		}

		/// <summary>
		/// Re-stamps the message with server UTC time and stores it as a Message row with
		/// NotRecieved and Changes Message before trying delivery. Delivery is attempted right
		/// away, and if the receiver is offline the row waits for haveNewServer. Messages to id 1
		/// are neither stored nor sent.
		/// </summary>
		public static async void sendMessagetoUser(IdataModelCore data, Person person, int Sperson, ConnectionType connectionType)
        {
            if (person.ID == 1)
                return;
            OrderDataModel timedOrder = data.ConvertToIdataModel().dataReader;
            timedOrder.setData(OrderType.Time, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ff"));
            IdataModelCore timedData = timedOrder.ClassExporter.getDataModelByte(data.type);
            // The rebuilt core gets the original code, so the message id stays the same across the
            // Message row, the client's RecievedMessage row and the delivery notices.
            timedData.Code = data.Code;
            data = timedData;
           



            Message mes = new Message()
            {
                dataType = data.type,
                fk_person_reciever_id = person.ID,
                fk_person_sender_id = Sperson,
                isDeliverd = DeliveryType.NotRecieved,
                RecieveTime = DateTime.UtcNow,
                Changes = NewChanges.Message,
                ID = data.Code,
                DataCore = data.ClassExporter.getByte(true)
            };

            await mes.Add();

            SendMessagePerson(data, person, connectionType);
         


        }
        /// <summary>
        /// Sends to the person's link of the given type when that link is connected, and otherwise
        /// does nothing. SingleOrDefault requires at most one such link under the person's code;
        /// two would throw.
        /// </summary>
        public static void SendMessagePerson( IdataModelCore  data, Person person, ConnectionType connectionType)
        {
            ITCPclient tcpClients = TCPclientConnect.getClientClass();
            ITCPClientModel client = tcpClients.getClient(person.ConnectionCode).SingleOrDefault(m => m.config.ConnectionType == connectionType);
            if (client != null)
            {
                if (client.isConnected)
                {
                    data.ForceLog = true;
                    tcpClients.sendMessage(client, data);
                }
            }
        }

        /// <summary>
        /// With no user id, the person is found by the link's code. With an id, the stored code of
        /// that person must equal the link's code. On failure an Unauthorized error is sent and
        /// null is returned, and an id-based failure is always typed Order whatever orderType is
        /// passed.
        /// </summary>
        private static async Task<Person> isAuthorized(Guid code, OrderType orderType, ITCPClientModel client, int userid = -1)
        {
            Person person;
            if(userid == -1)
            person = await new Person().ReadByCode(code);
            else
            {
                person = new Person().Read(userid);
                if (person != null)
                    if (person.ConnectionCode != code)
                        person = null;

            }

            if (person == null)
                if (userid == -1)
                    sendError(orderType, ErrorMessage.Unauthorized, client);

                else
                    sendError(OrderType.Order, ErrorMessage.Unauthorized, client);

            return person;
        }

        /// <summary>
        /// Builds an "F" reply with the error enum's integer text and, when given, the code as
        /// MessageId, then sends it. The send's result is discarded.
        /// </summary>
        private static void sendError(OrderType orderType, ErrorMessage errorMessage, ITCPClientModel client, string Code = null)
        {
            IOrderDataModel<OrderDataModel> error = new OrderDataModel(orderType);
            error.setData(OrderType.goodOrBad, "F");
            error.setData(OrderType.Error, ((int)errorMessage).ToString());
            if(Code != null)
                error.setData(OrderType.MessageId, Code);
            IdataModelCore dataM = error.ClassExporter.getDataModelByte(dataType.Order);

            _ = TCPclientConnect.getClientClass().sendMessage(client, dataM);

        }
        /// <summary>
        /// Builds a "T" reply and copies each extra pair into it. A non-empty code is attached with
        /// ForceLog set, while Guid.Empty or the default sends the reply without a code. isCall
        /// marks call traffic.
        /// </summary>
        private static void sendDone(OrderType orderType, ITCPClientModel client, Guid Code = default(Guid), Dictionary<OrderType, string> otherData = null, bool isCall = false)
        {
            IOrderDataModel<OrderDataModel> Done = new OrderDataModel(orderType);

            Done.setData(OrderType.goodOrBad, "T");

            if (otherData != null)
                foreach (KeyValuePair<OrderType, string> keyValue in otherData)
                    Done.setData(keyValue.Key, keyValue.Value);

            IdataModelCore dataM = Done.ClassExporter.getDataModelByte(dataType.Order);
            dataM.isCall = isCall;
            if (Code != Guid.Empty)
            {
                dataM.Code = Code;
                dataM.ForceLog = true;
            }
            _ = TCPclientConnect.getClientClass().sendMessage(client, dataM);
        }



        /// <summary>
        /// Returns false when the app is asleep, when that check throws, when there is no main
        /// page, or when a handler throws; otherwise it returns true after invoking FrontUpdate,
        /// even with no subscribers. Most callers ignore the result, while NewMessageClient uses
        /// false to raise a notification instead.
        /// </summary>
        internal static Task<bool> frontUpdate(IOrderModelReturn data)
        {
			lock (ServerClientLock)
			{
                try
                {
					if (StateApp.OnSleep)
					{
						

						return Task.Run(() => { return false; });
					}
				}
				catch  {
					
					return Task.Run(() => { return false; });
				}

				
				

				return Task.Run(() =>
				{

					try
					{
						if (Application.Current.MainPage != null)
						{
							FrontUpdate?.Invoke(data);
							return true;
						}

					}
					catch { }
					return false;
				});
            }
        }

        public static T GetRealMessage<T>(string data) where T : Enum
        {
            // Enum.Parse accepts a member name or integer text. This is how values sent as
            // ((int)x).ToString(), for example "2", are read back; an unknown name throws.
            return (T)Enum.Parse(typeof(T), data);
        }

        /// <summary>
        /// Creates a placeholder person for a server id and, when that succeeds, asks the server
        /// for its profile with otherId set to the signed-in user and userId set to the server id.
        /// UserInfoClient later merges the reply into this row, and the result may be null.
        /// </summary>
        private static async Task<Person> MakeFakeUser(int serverid)
        {
            Person person = await new Person().MakeFake(serverid);
            if (person != null)
            {
				OrderDataModel order = new OrderDataModel(OrderType.User);
				order.setData(OrderType.otherId, clientConnect.lastPage.userID.ToString());
				order.setData(OrderType.userId, serverid.ToString());
				clientConnect.SendOrder(order);
			}

			return person;

        }

    }
}
