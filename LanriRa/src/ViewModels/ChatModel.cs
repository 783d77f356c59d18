using CommunicationLib.Log;
using CommunicationLib.Model;
using CommunicationLib.Parent;
using CommunicationLibNF.ByteSpreater;
using LanriRa.Libs;
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.ViewModels
{
    /// <summary>
    /// View model of the chat page with SendRecieveMessage.UsertoChat. Omessages holds the bubbles
    /// newest first (the list is turned 180 degrees, so index 0 shows at the bottom).
    /// </summary>
    public class ChatModel : INotifyPropertyChanged
    {
        private static ClientConnect clientConnect = ClientConnect.getClass();
        private CallFunctions callFunctions = CallFunctions.GetClass();
        /// <summary>
        /// The session row the connection holds: the transfer queue (sendUnsendFiles) and the voice
        /// path read this same instance, so a secWort set here reaches the files sent later.
        /// </summary>
        private LastPage lastPage = clientConnect.lastPage;

        public ChatModel()
        {
            User = new PersonAppModel() { person = SendRecieveMessage.UsertoChat, source = PersonAppModel.getImageSource(SendRecieveMessage.UsertoChat) };
            Omessages = new ObservableCollection<MessageAppModel>();
            MessageProccess.FrontUpdate += RecieveMessges;
            // StateApp.OpenFile and the video compression report a changed message of this chat.
            SendRecieveMessage.UpdateResault = (id, update) => UpdateRow(GUIDMaker.parse(id));
            // This is cleared again in changePage, so it only navigates while this page is active.
            ChatViewModel.back = () => { this.changePage<MainPageViewModel>(); };
            FilesResault();
            LoadLast();
            // The answer (LastSeen) updates UsertoChat and comes back through FrontUpdate.
            SendRecieveMessage.UserState(clientConnect, lastPage.userID);
        }

        #region Header
        public bool dshow
        {
            get
            {
                // Everything behind the passcode dialog is disabled while it shows.
                return !showDialog;
            }
        }

        public Command Back
        {
            get
            {
                return new Command(() =>
                {
                    this.changePage<MainPageViewModel>();
                });
            }
        }

        public PersonAppModel User { get; set; }

        public string State
        {
            get
            {
                if (isTyping)
                    return "typing...";
                return User.State;
            }
        }

        public Color stateColor
        {
            get
            {
                if (isTyping || User.person.userState == UserState.Online)
                    return Color.GreenYellow;
                else
                    return Color.LightGray;
            }
        }

        public Command Call
        {
            get
            {
                return new Command(async () =>
                {
                    if (!clientConnect.IsConnected)
                    {
                        showErr();
                        return;
                    }
                    bool res = await callFunctions.MakeCall(User.person.serverID, User.person.ID, lastPage.userID, User.person.UserName);
                    if (res)
                    {
                        callFunctions.SendCall(clientConnect);
                        showCall();
                        CallViewModel.Open();
                    }
                    else
                        showErr("Call failed!");
                });
            }
        }

        /// <summary>
        /// The call button is enabled while no call runs. The server's pseudo-user (1) is never
        /// called: the server drops calls to it.
        /// </summary>
        public bool onCall
        {
            get
            {
                return !callFunctions.OnCall && User.person.serverID != 1;
            }
        }

        public Color TopColor
        {
            get
            {
                if (callFunctions.OnCall)
                    return Color.GreenYellow;
                else
                    return Color.FromHex("#8b6789");
            }
        }
        #endregion

        #region List
        public ObservableCollection<MessageAppModel> Omessages { get; set; }

        /// <summary>
        /// Shown when the newest message is not on screen: scrolled away, or the newest rows are
        /// not loaded (skipDown).
        /// </summary>
        public bool isDown { get; set; }

        public Command Down
        {
            get
            {
                return new Command(() =>
                {
                    if (skipDown != 0)
                        LoadLast(Guid.Empty);
                    else
                        scrollTo?.Invoke(Guid.Empty);
                });
            }
        }

        /// <summary>
        /// Set by the page: scrolls to the bubble of a message, or to the newest for Guid.Empty.
        /// </summary>
        public Action<Guid> scrollTo;

        /// <summary>
        /// From the page's Scrolled event: y is ScrollY, end the largest ScrollY. The oldest loaded
        /// row is at end, the newest at 0.
        /// </summary>
        public void Scrolled(double y, double end)
        {
            scrolledAway = y > 50;
            setDown();
            if (y >= end - 10)
                LoadOlder();
            else if (y <= 0)
                LoadNewer();
        }
        #endregion

        #region Reply
        public bool ReplyMes { get; set; }
        public string RepMes { get; set; }

        public Command RepClose
        {
            get
            {
                return new Command(() =>
                {
                    setReply(null, Guid.Empty);
                });
            }
        }

        public Command<Guid> replyCom
        {
            get
            {
                return new Command<Guid>((Guid code) =>
                {
                    var row = Omessages.FirstOrDefault(m => m.MessageCode == code);
                    if (row != null)
                        setReply(row.Message, code);
                });
            }
        }

        /// <summary>
        /// The reply banner of a bubble: shows the quoted message, loading the rows around it when
        /// it is not loaded.
        /// </summary>
        public Command<Guid> RepClick
        {
            get
            {
                return new Command<Guid>((Guid code) =>
                {
                    GoToMessage(code);
                });
            }
        }
        #endregion

        #region Input
        public bool IsTexting { get { return !isVoiceRec; } }

        public Command browse
        {
            get
            {
                return new Command(async () =>
                {
                    // While a passcode is set, every file sent is locked with it.
                    string lockAction = lastPage.secWort == "" ? "Lock Files" : "Don't Lock Files";
                    string action = "";
                    // The camera is only offered on WPF.
                    if (StateApp.platform == "WPF")
                        action = await Application.Current.MainPage.DisplayActionSheet("Browse Files:", "Cancel", null, "Select Photos", "Take Photo", "Select Files", lockAction);
                    else
                        action = await Application.Current.MainPage.DisplayActionSheet("Browse Files:", "Cancel", null, "Select Photos", "Select Files", lockAction);
                    switch (action)
                    {
                        case "Select Files":
                            // fileQuality must be set before the Browse message is sent, because
                            // the callback reads it when files come back.
                            fileQuality = FileQuality.Orginal;
                            MessagingCenter.Send("Files", "Browse");
                            break;
                        case "Select Photos":
                            fileQuality = FileQuality.CompressedImage;
                            MessagingCenter.Send("Photos", "Browse");
                            break;
                        case "Take Photo":
                            fileQuality = FileQuality.Orginal;
                            MessagingCenter.Send("Camera", "Browse");
                            break;
                        case "Lock Files":
                            setDialog(true, Guid.Empty);
                            break;
                        case "Don't Lock Files":
                            lastPage.secWort = "";
                            await lastPage.Edit();
                            break;
                    }
                });
            }
        }

        public string Message { get { return message; } set { message = value; OnPropertyChanged("SendText"); } }

        /// <summary>
        /// With no text the send button records a voice note.
        /// </summary>
        public string SendText { get { return string.IsNullOrWhiteSpace(message) ? "🎤" : "➤"; } }

        public Command Send
        {
            get
            {
                return new Command(() =>
                {
                    if (string.IsNullOrWhiteSpace(message))
                        startRec();
                    else
                        sendText();
                });
            }
        }

        /// <summary>
        /// Called by the page on each text change: tells the other user that this one is typing,
        /// at most once in 2 seconds. The server relays UserState to ToU with the state.
        /// </summary>
        public void Typing(string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (DateTime.Now.Subtract(lastTyping).TotalSeconds < 2)
                return;
            lastTyping = DateTime.Now;
            IOrderDataModel<OrderDataModel> order = new OrderDataModel(OrderType.UserState);
            order.setData(OrderType.ByU, lastPage.userID.ToString());
            order.setData(OrderType.ToU, User.person.serverID.ToString());
            order.setData(OrderType.UserState, ((int)UserState.isTyping).ToString());
            clientConnect.SendOrder(order);
        }
        #endregion

        #region Voice
        public bool isVoiceRec { get; set; }
        public string RecDuration { get; set; } = "00:00";

        public Command StopRec
        {
            get
            {
                return new Command(() =>
                {
                    StateApp.RecVoice(false, false);
                    setRec(false);
                });
            }
        }

        public Command SendRec
        {
            get
            {
                return new Command(async () =>
                {
                    setRec(false);
                    // Saving sets StateApp.lastVoice to the recorded file and StateApp.VoiceLen to
                    // its length, which PreparingFile shows.
                    if (StateApp.RecVoice(false, true))
                    {
                        var rm = await SendRecieveMessage.PreparingFile(StateApp.lastVoice, User.person.ID, lastPage, FileQuality.Orginal, takeReply());
                        if (rm != null)
                            addRow(new MessageAppModel().getMessageAppModel(rm));
                    }
                    else
                        showErr("Recording failed!");
                });
            }
        }
        #endregion

        #region Passcode
        public bool showDialog { get; set; }
        public string passCode { get; set; }

        /// <summary>
        /// OK with no passcode closes the dialog. A received locked file (unlockCode) is unlocked
        /// with it and opened; otherwise the passcode becomes secWort, which locks the files sent
        /// from now on.
        /// </summary>
        public Command passCodeOk
        {
            get
            {
                return new Command(async () =>
                {
                    if (string.IsNullOrEmpty(passCode))
                    {
                        setDialog(false, Guid.Empty);
                        return;
                    }
                    if (passCode.Length != 8)
                    {
                        showErr("The passcode must have 8 characters!");
                        return;
                    }
                    if (unlockCode != Guid.Empty)
                    {
                        Guid code = unlockCode;
                        var rm = new RecievedMessage().ReadCode(code);
                        var fd = new FileDetail().toModelI(rm.Message);
                        // Only the passcode locked at the file's end (isPassCodeRight) unlocks it, in
                        // place; a wrong one leaves it locked.
                        var unlocking = EncryptingByte.WriteUnEcrly(1 << 16, passCode, File.Open(fd.LoaclName, FileMode.Open, FileAccess.ReadWrite));
                        if (unlocking == null)
                            showErr("Wrong passcode!");
                        else
                        {
                            await SendRecieveMessage.ResumeFile(code, true, lastPage, rm);
                            await unlocking;
                            // Unlocked as one's own locked files are: LoaclName keeps the suffix.
                            File.Move(fd.LoaclName, SavePath.getUnLockPath(fd.LoaclName));
                            fd.lockS = lockStatus.UnLocked;
                            rm.deliveryType = DeliveryType.Seen;
                            StateApp.OpenFile(rm, fd, SavePath.getUnLockPath(fd.LoaclName), Omessages.FirstOrDefault(m => m.MessageCode == code));
                        }
                    }
                    else
                    {
                        lastPage.secWort = passCode;
                        await lastPage.Edit();
                    }
                    setDialog(false, Guid.Empty);
                });
            }
        }
        #endregion

        #region Bubble menus
        /// <summary>
        /// The file button of a bubble (its text is the row's FileState): opens or plays a
        /// downloaded file, asks the passcode for a received locked one, downloads the others.
        /// Files still sending or transferring are left alone.
        /// </summary>
        public Command<Guid> filePre
        {
            get
            {
                return new Command<Guid>(async (Guid code) =>
                {
                    var rm = new RecievedMessage().ReadCode(code);
                    if (rm == null)
                        return;
                    var fd = new FileDetail().toModelI(rm.Message);
                    switch (fd.Requestedstate)
                    {
                        case LogState.Downloaded:
                            if (fd.lockS == lockStatus.Locked)
                            {
                                setDialog(true, code);
                                break;
                            }
                            // One's own locked file keeps the lock suffix in LoaclName; the file
                            // on disk has none.
                            string path = fd.lockS == lockStatus.UnLocked ? SavePath.getUnLockPath(fd.LoaclName) : fd.LoaclName;
                            StateApp.OpenFile(rm, fd, path, Omessages.FirstOrDefault(m => m.MessageCode == code));
                            break;
                        case LogState.FilePrepairing:
                        case LogState.Accept:
                            break;
                        default:
                            await SendRecieveMessage.ResumeFile(code, false, lastPage, rm);
                            UpdateRow(code);
                            break;
                    }
                });
            }
        }

        public Command<string> mesMenu
        {
            get
            {
                return new Command<string>(async (string text) =>
                {
                    try
                    {
                        string action = await Application.Current.MainPage.DisplayActionSheet("Message:", "Cancel", null, "Copy");
                        if (action == "Copy")
                            await Xamarin.Essentials.Clipboard.SetTextAsync(text);
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// "Download Now" puts the file ahead of the queue and restarts the current download for
        /// it (ResumeFile with priority).
        /// </summary>
        public Command<Guid> mesFileMenu
        {
            get
            {
                return new Command<Guid>(async (Guid code) =>
                {
                    string action = await Application.Current.MainPage.DisplayActionSheet("File:", "Cancel", null, "Download Now");
                    if (action == "Download Now")
                    {
                        var rm = new RecievedMessage().ReadCode(code);
                        if (rm == null)
                            return;
                        await SendRecieveMessage.ResumeFile(code, false, lastPage, rm, true);
                        UpdateRow(code);
                    }
                });
            }
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region private
        private string message { get; set; }
        private FileQuality fileQuality { get; set; }
        private Guid repCode = Guid.Empty;
        private Guid unlockCode = Guid.Empty;
        private bool isTyping = false;
        private CancellationTokenSource typingEnd = null;
        private DateTime lastTyping = DateTime.MinValue;
        private DateTime recStart;
        private Remeinder recTimer = new Remeinder();
        private bool scrolledAway = false;
        private bool loading = false;
        // Offsets into this user's messages, newest first: skipUp counts the rows loaded from the
        // newest end (or from the jump point), skipDown the newer rows not loaded (after a jump).
        private int skipUp = 0;
        private int skipDown = 0;

        private void changePage<T>() where T : Xamarin.Forms.Page, new()
        {
            // Detach from the static FrontUpdate event before leaving, otherwise replies would
            // keep reaching this model after the page is gone.
            MessageProccess.FrontUpdate -= RecieveMessges;
            ChatViewModel.back = null;
            SendRecieveMessage.UpdateResault = null;
            StateApp.FileResault = null;
            if (isVoiceRec)
            {
                StateApp.RecVoice(false, false);
                setRec(false);
            }
            ChangePage<T>.ChangePageTo(false, 2000, "", "#888", "#222");
        }

        private void showErr(string mes = "Connection Faild!")
        {
            // Device.BeginInvokeOnMainThread lets the alert be raised from callbacks that are not
            // on the UI thread.
            Device.BeginInvokeOnMainThread(async () => { await Application.Current.MainPage.DisplayAlert("Error!", mes, "OK"); });
        }

        /// <summary>
        /// Picked files arrive through this callback; each is queued for sending. A reply that is
        /// open goes with the first file.
        /// </summary>
        private void FilesResault()
        {
            StateApp.FileResault = async (files) =>
            {
                ReplyModel rep = takeReply();
                foreach (var file in files)
                {
                    var rm = await SendRecieveMessage.PreparingFile(file, User.person.ID, lastPage, fileQuality, rep);
                    rep = null;
                    if (rm != null)
                        addRow(new MessageAppModel().getMessageAppModel(rm));
                }
            };
        }

        private void sendText()
        {
            string text = message;
            MediaType mediaType = MediaType.Text;
            ReplyModel rep = takeReply();
            if (rep != null)
            {
                rep.MainMessage = message;
                text = ReplyModel.toJason(rep);
                mediaType = MediaType.Reply;
            }
            var rm = SendRecieveMessage.sendMessage(text, User.person.serverID, lastPage.userID, User.person.ID, clientConnect, mediaType);
            Message = "";
            OnPropertyChanged("Message");
            if (rm != null)
                addRow(new MessageAppModel().getMessageAppModel(rm));
        }

        /// <summary>
        /// The open reply as a ReplyModel (MainMessage empty), closing the reply bar; null when no
        /// reply is open.
        /// </summary>
        private ReplyModel takeReply()
        {
            if (!ReplyMes)
                return null;
            ReplyModel rep = new ReplyModel().MakeOne(RepMes, "", repCode);
            setReply(null, Guid.Empty);
            return rep;
        }

        private void setReply(string text, Guid code)
        {
            repCode = code;
            RepMes = text;
            ReplyMes = text != null;
            OnPropertyChanged("RepMes");
            OnPropertyChanged("ReplyMes");
        }

        private void setDialog(bool show, Guid code)
        {
            showDialog = show;
            unlockCode = code;
            passCode = "";
            OnPropertyChanged("showDialog");
            OnPropertyChanged("dshow");
            OnPropertyChanged("passCode");
        }

        private void startRec()
        {
            if (StateApp.RecVoice(true, false))
            {
                recStart = DateTime.Now;
                RecDuration = "00:00";
                // Cancellation clears the handler, so it is added on every start.
                recTimer.remeind += () =>
                {
                    RecDuration = DateTime.Now.Subtract(recStart).ToString(@"mm\:ss");
                    OnPropertyChanged("RecDuration");
                };
                recTimer.setRemeinder(1000, false);
                setRec(true);
            }
            else
                showErr("Microphone is not available!");
        }

        private void setRec(bool recording)
        {
            if (!recording)
                recTimer.Cancellation();
            isVoiceRec = recording;
            OnPropertyChanged("isVoiceRec");
            OnPropertyChanged("IsTexting");
            OnPropertyChanged("RecDuration");
        }

        private void setDown()
        {
            bool down = scrolledAway || skipDown != 0;
            if (down != isDown)
            {
                isDown = down;
                OnPropertyChanged("isDown");
            }
        }

        private void setUser()
        {
            User.source = PersonAppModel.getImageSource(User.person);
            OnPropertyChanged("User");
            OnPropertyChanged("State");
            OnPropertyChanged("stateColor");
        }

        private void setCallProperty()
        {
            OnPropertyChanged("onCall");
            OnPropertyChanged("TopColor");
        }

        /// <summary>
        /// The current call: its row joins this chat when it is with this user, and the row and
        /// the call button are refreshed when it ends.
        /// </summary>
        private void showCall()
        {
            var rm = callFunctions.CurrentCallMessage;
            if (rm == null)
                return;
            Guid code = rm.ID;
            // End listeners are dropped after each call, so this is added for every call.
            callFunctions.EndCallEvent += () =>
            {
                UpdateRow(code);
                setCallProperty();
            };
            if (rm.fk_userReciever_rm_id == User.person.ID)
                addRow(new MessageAppModel().getMessageAppModel(rm));
            setCallProperty();
        }

        /// <summary>
        /// Reads the newest messages again (unread ones first), marks them seen and tells the
        /// senders. With a code, scrolls there afterwards.
        /// </summary>
        private void LoadLast(Guid? scroll = null)
        {
            loading = true;
            Task.Run(() =>
            {
                skipUp = 0;
                skipDown = 0;
                var list = new RecievedMessage().ReadLastMessages(User.person.ID, ref skipUp, ref skipDown);
                new RecievedMessage().SetAllSeen(User.person.ID);
                SendRecieveMessage.SendSennMessages(clientConnect, list);
                showRows(list, false, true, scroll);
            });
        }

        private void LoadOlder()
        {
            if (loading)
                return;
            loading = true;
            Task.Run(() =>
            {
                var list = new RecievedMessage().ReadLastMessages(User.person.ID, ref skipUp, ref skipDown, 20, false, true);
                showRows(list, false, false);
            });
        }

        private void LoadNewer()
        {
            if (loading || skipDown == 0)
                return;
            loading = true;
            Task.Run(() =>
            {
                var list = new RecievedMessage().ReadLastMessages(User.person.ID, ref skipUp, ref skipDown, 20, false, false, true);
                showRows(list, true, false);
            });
        }

        /// <summary>
        /// A loaded message is scrolled to; otherwise the rows from it to older ones are loaded in
        /// place of the list, and the newer ones come back while scrolling down.
        /// </summary>
        private void GoToMessage(Guid code)
        {
            if (Omessages.Any(m => m.MessageCode == code))
            {
                scrollTo?.Invoke(code);
                return;
            }
            if (loading)
                return;
            int index = new RecievedMessage().ReadCodeIndex(code, User.person.ID);
            if (index == -1)
            {
                showErr("Message is not available!");
                return;
            }
            loading = true;
            Task.Run(() =>
            {
                skipUp = index;
                skipDown = index;
                var list = new RecievedMessage().ReadLastMessages(User.person.ID, ref skipUp, ref skipDown, 20, false, true);
                showRows(list, false, true, code);
            });
        }

        /// <summary>
        /// list is newest first, except for newer rows (ReadLastMessages gives them oldest first),
        /// which go in at the start one by one.
        /// </summary>
        private void showRows(List<RecievedMessage> list, bool newer, bool clear, Guid? scroll = null)
        {
            var rows = list.Select(m => new MessageAppModel().getMessageAppModel(m)).ToList();
            Device.BeginInvokeOnMainThread(() =>
            {
                if (clear)
                    Omessages.Clear();
                foreach (var row in rows)
                {
                    if (newer)
                        Omessages.Insert(0, row);
                    else
                        Omessages.Add(row);
                }
                loading = false;
                setDown();
                if (scroll != null)
                    scrollTo?.Invoke(scroll.Value);
            });
        }

        /// <summary>
        /// A new newest row. While the newest rows are not loaded (skipDown) it only moves the
        /// offsets; Down brings it. While rows are read it waits for them, which may hold it, and
        /// is read again after them, for a change that came meanwhile.
        /// </summary>
        private void addRow(MessageAppModel row, bool waited = false)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (loading)
                {
                    RunFuncOnDelay.run(() => addRow(row, true), false, 100);
                    return;
                }
                if (waited)
                    UpdateRow(row.MessageCode);
                if (Omessages.Any(m => m.MessageCode == row.MessageCode))
                    return;
                skipUp++;
                if (skipDown != 0)
                {
                    skipDown++;
                    return;
                }
                Omessages.Insert(0, row);
            });
        }

        /// <summary>
        /// Reloads one row from the database into the same bubble object (a playing voice note
        /// keeps updating it), after rows being read; setting deliveryType refreshes every binding
        /// of the bubble.
        /// </summary>
        private async void UpdateRow(Guid code)
        {
            var fresh = await new MessageAppModel().ReadCodeAppMessage(code, false);
            if (fresh == null)
                return;
            Device.BeginInvokeOnMainThread(() =>
            {
                if (loading)
                {
                    RunFuncOnDelay.run(() => UpdateRow(code), false, 100);
                    return;
                }
                var row = Omessages.FirstOrDefault(m => m.MessageCode == code);
                if (row == null)
                    return;
                row.userid = fresh.userid;
                row.MessageType = fresh.MessageType;
                row.mediaType = fresh.mediaType;
                row.sendType = fresh.sendType;
                row.RecieveTime = fresh.RecieveTime;
                row.OrginalMessage = fresh.OrginalMessage;
                row.FileState = fresh.FileState;
                row.Message = fresh.Message;
                row.Reply = fresh.Reply;
                row.RepCode = fresh.RepCode;
                row.PercentDouble = fresh.PercentDouble;
                row.Other = fresh.Other;
                row.TopMessage = fresh.TopMessage;
                row.fileColor = fresh.fileColor;
                row.deliveryType = fresh.deliveryType;
            });
        }

        /// <summary>
        /// A message from this user: marked seen, the sender told, and shown.
        /// </summary>
        private async void NewMessage(IOrderModelReturn order)
        {
            if (!order.Order.ContainsKey(OrderType.userFrom) || !order.Order.ContainsKey(OrderType.MessageId))
                return;
            if (order.Order[OrderType.userFrom] != User.person.serverID.ToString())
                return;
            Guid code = GUIDMaker.parse(order.Order[OrderType.MessageId]);
            var rm = new RecievedMessage().ReadCode(code);
            if (rm == null)
                return;
            var row = await new MessageAppModel().ReadCodeAppMessage(code, true, rm);
            SendRecieveMessage.SendSennMessages(clientConnect, new List<RecievedMessage> { rm });
            addRow(row);
        }

        private void ShowTyping()
        {
            isTyping = true;
            OnPropertyChanged("State");
            OnPropertyChanged("stateColor");
            typingEnd?.Cancel();
            typingEnd = RunFuncOnDelay.run(() =>
            {
                isTyping = false;
                OnPropertyChanged("State");
                OnPropertyChanged("stateColor");
            }, false, 3000);
        }

        /// <summary>
        /// A failed answer (goodOrBad "F") carries the reason in Error.
        /// </summary>
        private void ShowError(IOrderModelReturn order)
        {
            if (order.Order.ContainsKey(OrderType.goodOrBad) && order.Order.ContainsKey(OrderType.Error))
                if (order.Order[OrderType.goodOrBad] == "F")
                {
                    ErrorMessage error = (ErrorMessage)int.Parse(order.Order[OrderType.Error]);
                    // Underscores in the enum name become spaces, so a member A_B shows as
                    // "Error: A B!".
                    showErr("Error: " + error.ToString().Replace("_", " ") + "!");
                }
        }

        private void RecieveMessges(IOrderModelReturn order)
        {
            switch (order.OrderType)
            {
                // A new message (NewMessageClient)
                case OrderType.Message:
                    NewMessage(order);
                    break;
                // Delivery and seen marks, file progress and end, a refused download
                case OrderType.Seen:
                case OrderType.FileProgress:
                case OrderType.FileDownloaded:
                case OrderType.GetFileDetail:
                    if (order.Order.ContainsKey(OrderType.MessageId))
                        UpdateRow(GUIDMaker.parse(order.Order[OrderType.MessageId]));
                    if (order.OrderType == OrderType.GetFileDetail)
                        ShowError(order);
                    break;
                // A refused file request without a message, e.g. no shared files on the server
                case OrderType.RequestFile:
                    ShowError(order);
                    break;
                // The answer to UserState: UsertoChat (User.person) is already updated
                case OrderType.LastSeen:
                    setUser();
                    break;
                // The details of a user that was unknown; userId is the local ID
                case OrderType.User:
                    if (order.Order.ContainsKey(OrderType.userId))
                        if (order.Order[OrderType.userId] == User.person.ID.ToString())
                        {
                            Person p = new Person().Read(User.person.ID);
                            if (p != null)
                            {
                                User.person.UserName = p.UserName;
                                User.person.Sex = p.Sex;
                                setUser();
                            }
                        }
                    break;
                // The typing relay from this user
                case OrderType.UserState:
                    if (order.Order.ContainsKey(OrderType.UserState) && order.Order[OrderType.UserState] == ((int)UserState.isTyping).ToString())
                        ShowTyping();
                    break;
                case OrderType.IncommingCall:
                    showCall();
                    break;
            }
        }
        #endregion
    }
}
