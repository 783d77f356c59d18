/*
 * Turns a stored RecievedMessage into a bindable chat bubble. getMessageAppModel decodes the raw
 * message text by media type (reply, file, call) into display text, reply quote, transfer progress
 * and action label. The computed properties then derive colour, alignment, grid column, delivery
 * text and time from the copied fields. ReadCodeAppMessage loads a message by id, or takes one
 * already loaded, and can mark it seen before converting it. Only deliveryType raises
 * PropertyChanged, with a null name, so changing it makes bindings re-read every computed
 * property; the other setters do not notify.
 */
using LanriRa.Libs.SharedCode;
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace LanriRa.Models.DBViewModel
{
    public class MessageAppModel : INotifyPropertyChanged
    {
        public int userid { get; set; }
        public CommunicationLib.Model.ConnectionType MessageType { get; set; }
        public MediaType mediaType { get; set; }
        public SendType sendType { get; set; }
        /// <summary>
        /// Backing store for deliveryType; writing it directly skips the change notification.
        /// </summary>
        DeliveryType _deliveryType { get; set; }
        public DeliveryType deliveryType
        {
            get
            {
                return _deliveryType;
            }
            set
            {
                _deliveryType = value;
                OnPropertyChanged();
            }
        }
        public DateTime RecieveTime { get; set; }
        public Guid MessageCode { get; set; }
        public string OrginalMessage { get; set; }
        public string FileState { get; set; }
        public bool isSending
        {
            get
            {
                // File media types count as sending while deliveryType is negative or Downloading;
                // getMessageAppModel uses the same test to decide whether progress text is filled.
                if (mediaType.ToString().Contains("File"))
                    if (deliveryType < 0 || deliveryType == DeliveryType.Downloading)
                        return true;
                return false;
            }
        }
        public bool isFile
        {
            get
            {
                // Any media type whose name contains "File", such as AudioFile and VoiceFile, is a
                // file.
                if (mediaType.ToString().Contains("File"))
                    return true;
                else
                    return false;
            }
        }
        public bool isText
        {
            get
            {
                // Reply bubbles count as text even when their media type name lacks "Text".
                if (mediaType.ToString().Contains("Text") || isReply)
                    return true;
                else
                    return false;
            }
        }
        public bool isReply
        {
            get
            {
                // Compares only with the empty string, which getMessageAppModel stores when there
                // is no quote; a null Reply therefore counts as a reply.
                if (Reply == "")
                    return false;
                else
                    return true;
            }
        }
        public string Message { get; set; }
        public string Reply { get; set; }
        public Guid RepCode { get; set; }
        /// <summary>
        /// Progress from 0 to 1, filled by getMessageAppModel only while a file is transferring.
        /// </summary>
        public float PercentDouble { get; set; }
        public string Other { get; set; }
        public string TopMessage { get; set; }
        public string Time
        {
            get
            {
                // The stored time is converted to local time and shown as 24-hour time followed by
                // month/day.
                DateTime dt = RecieveTime;
                dt = dt.ToLocalTime();
                return dt.ToString("HH:mm-MM/dd");
            }
        }
        public string Delivery
        {
            get
            {
                // NotRecieved, Recieved and Downloading show Other, the "percent%-state" text built
                // for file transfers. Cases that break out of the switch show "".
                switch (deliveryType)
                {
                    case DeliveryType.NotRecieved:
                        return Other;
                    case DeliveryType.Recieved:
                        return Other;
                    case DeliveryType.Sent:
                        return "waiting";
                    case DeliveryType.Deliverd:
                        return deliveryType.ToString();
                    case DeliveryType.Seen:
                        // Seen shows "Seen" on the sender's side and "new" for received messages.
                        if (sendType == SendType.Sended)
                            return deliveryType.ToString();
                        return "new";
                    case DeliveryType.Failed:
                        return deliveryType.ToString();
                    case DeliveryType.Canceled:
                        return deliveryType.ToString();
                    case DeliveryType.WaitForConnection:
                        // WaitForConnection is shown only for sent messages; received ones fall
                        // through to "".
                        if (sendType == SendType.Sended)
                            return deliveryType.ToString();
                        break;
                    case DeliveryType.Conflict:
                        break;
                    case DeliveryType.ReadyForSend:
                        break;
                    case DeliveryType.ReadyForDownload:
                        break;
                    case DeliveryType.Downloading:
                        return Other;
                }
                return "";
            }
        }
        public Color fileColor { get; set; }
        public Color MessageColor
        {
            get
            {
                switch (sendType)
                {
                    // Received bubbles switch to a darker grey once seen, sent ones use a fixed
                    // colour, and any other send type, such as a forward, uses LightSeaGreen.
                    case SendType.Recieved:
                        if (deliveryType == DeliveryType.Seen)
                            return Color.FromHex("#b6b6b6");
                        else
                            return Color.FromHex("#d0d0d0");
                    case SendType.Sended:
                        return Color.FromHex("#92d6b4");
                    default:
                        return Color.LightSeaGreen;
                }
            }
        }
        public LayoutOptions horizantalOption
        {
            get
            {
                // This must stay consistent with GridNum. Received and ForwardR go to the start
                // (column 0), Sended and ForwardS go to the end (column 1). Other types are centered
                // but still use column 1.
                switch (sendType)
                {
                    case SendType.Recieved:
                        return LayoutOptions.StartAndExpand;
                    case SendType.Sended:
                        return LayoutOptions.EndAndExpand;
                    case SendType.ForwardR:
                        return LayoutOptions.StartAndExpand;
                    case SendType.ForwardS:
                        return LayoutOptions.EndAndExpand;
                    default:
                        return LayoutOptions.CenterAndExpand;
                }
            }
        }
        public int GridNum
        {
            get
            {
                switch (sendType)
                {
                    case SendType.Recieved:
                        return 0;
                    case SendType.Sended:
                        return 1;
                    case SendType.ForwardR:
                        return 0;
                    case SendType.ForwardS:
                        return 1;
                    default:
                        return 1;
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string pname = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(pname));
        }

        #region Funcs
        /// <summary>
        /// Uses the passed message when one is given, otherwise reads it by id; if there is still
        /// no message the result is null. With setSeen the Seen flag is set and Edit is awaited
        /// before conversion.
        /// </summary>
        public async Task<MessageAppModel> ReadCodeAppMessage(Guid id, bool setSeen = true, RecievedMessage recievedMessage = null)
        {
            RecievedMessage res = recievedMessage == null ? new RecievedMessage().ReadCode(id) : recievedMessage;
            if (res != null)
            {
                if (setSeen)
                {
                    res.Seen = true;
                    await res.Edit();
                }
                return getMessageAppModel(res);
            }
            return null;
        }

        /// <summary>
        /// Builds a new model from res without touching the current instance. Defaults are empty
        /// Other, Reply and FileState, zero progress, the first file colour and an empty Guid for
        /// RepCode. res.Message is kept raw in OrginalMessage, while Message receives the decoded
        /// text.
        /// </summary>
        public MessageAppModel getMessageAppModel(RecievedMessage res)
        {
            string other = "";
            string text = res.Message;
            string Reply = "";
            string TopMessage = "";
            string FileState = "";
            float percent = 0;
            Color fileColor = Color.FromHex("#f4515c");
            Guid code = new Guid();
            // Normal messages skip decoding and keep their text; all the else-if branches below
            // sit inside this check.
            if (res.mediaType != MediaType.Normal)
                if (res.mediaType == MediaType.Reply)
                {
                    // ReplyModel splits the stored text into the main message, the quoted message
                    // and the quoted message's code.
                    ReplyModel m = ReplyModel.toModel(text);
                    text = m.MainMessage;
                    Reply = m.RepMessage;
                    code = m.Code;
                    TopMessage = "Reply";
                }
                else if (res.mediaType.ToString().Contains("File"))
                {
                    // File messages store a serialized FileDetail in Message; its ShowName becomes
                    // the bubble text.
                    FileDetail file = new FileDetail().toModelI(res.Message);
                    if (res.deliveryType < 0 || res.deliveryType == DeliveryType.Downloading)
                    {
                        // Percent is scaled to 0..1 for a progress bar: a Percent of 45 gives
                        // 0.45, and Other becomes "45%-" followed by the state.
                        percent = (float)Math.Round((double)file.Percent / 100, 2);
                        other = $"{file.Percent}%-{file.state}";
                    }
                    text = file.ShowName;
                    // A file marked seen gets the second colour instead of the default.
                    if (file.seen)
                        fileColor = Color.FromHex("#8b6789");
                    // The requested transfer state picks the action label; any state not listed
                    // offers a download.
                    if (file.Requestedstate == CommunicationLib.Model.LogState.Downloaded)
                        FileState = "Open File";
                    else if (file.Requestedstate == CommunicationLib.Model.LogState.FilePrepairing)
                        FileState = "Transferring...";
                    else if (file.Requestedstate == CommunicationLib.Model.LogState.Accept)
                        FileState = "Sending...";
                    else
                        FileState = "Download File";
                    // When a file carries a reply, the quote is filled and audio or voice files
                    // keep their label instead of switching to Play.
                    if (file.Reply != null)
                    {
                        ReplyModel m = ReplyModel.toModel(file.Reply);
                        Reply = m.RepMessage;
                        code = m.Code;
                        TopMessage = "Reply";
                    }
                    else if (res.mediaType == MediaType.AudioFile || res.mediaType == MediaType.VoiceFile)
                    {
                        if (file.Requestedstate == CommunicationLib.Model.LogState.Downloaded)
                            FileState = "Play";
                    }
                }
                else if (res.mediaType.ToString().Contains("Call"))
                {
                    // Call messages store a serialized CallModel, and the text becomes a summary.
                    // Answered calls include their duration: a call lasting 200 seconds shows
                    // OutgoingCall-00:03:20 or IncomingCall-00:03:20.
                    CallModel c = CallModel.toModel(text);
                    // Every send type other than Recieved, forwards included, is treated as
                    // outgoing.
                    if (res.sendType != SendType.Recieved)
                    {
                        if (c.answerType == AnswerType.Busy)
                            text = "Unsuccess OutgoingCall: User was Oncall";
                        else if (c.answerType == AnswerType.Ongoing)
                            text = $"OutgoingCall-{(c.EndTime.Subtract(c.StartTime)).ToString(@"hh\:mm\:ss")}";
                        else
                            text = "Unsuccess OutgoingCall";
                    }
                    else
                    {
                        if (c.answerType == AnswerType.Ongoing)
                            text = $"IncomingCall-{(c.EndTime.Subtract(c.StartTime)).ToString(@"hh\:mm\:ss")}";
                        else
                            text = "IncomingCall";
                    }
                }
            // Only when no reply set a header: Forwarded media types show their enum name, and all
            // others get null rather than "".
            if (TopMessage == "")
                TopMessage = res.mediaType.ToString().StartsWith("Forwarded") ? res.mediaType.ToString() : null;

            return new MessageAppModel
            {
                userid = res.fk_userReciever_rm_id,
                Message = text,
                MessageCode = res.ID,
                RecieveTime = res.RecieveTime,
                deliveryType = res.deliveryType,
                MessageType = res.MessageType,
                sendType = res.sendType,
                Other = other,
                mediaType = res.mediaType,
                PercentDouble = percent,
                OrginalMessage = res.Message,
                fileColor = fileColor,
                Reply = Reply,
                TopMessage = TopMessage,
                FileState = FileState,
                RepCode = code
            };
        }
        #endregion
    }
}
