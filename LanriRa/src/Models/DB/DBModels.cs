/*
 * Integer-coded enumerations for message delivery status, message media kind, pending change kind,
 * send direction, sex and user presence; a field of any of these types that is never set holds the
 * member valued 0.
 */
namespace LanriRa.Models.DB
{
    public enum DeliveryType
    {
        /// <summary>
        /// The negative members (DownloadNone, None and, further down, Downloading at -3) sit below
        /// NotRecieved, so a range check such as value &gt;= 0 separates them from the ordinary
        /// delivery states.
        /// </summary>
        DownloadNone = -2,
        None = -1,
        NotRecieved = 0,
        Recieved = 1,
        Sent = 2,
        Deliverd = 3,
        Seen = 4,
        IncommingCall = 5,
        OutgoingCall = 6,
        MissedCall = 7,
        NotSend = 8,
        Unlocking = 9,
        /// <summary>
        /// Downloading is the lowest value here even though it is listed among the positive codes.
        /// </summary>
        Downloading = -3,
        Failed = 10,
        Canceled = 11,
        WaitForConnection = 12,
        Conflict = 13,
        ReadyForSend = 14,
        ReadyForDownload = 15
    }
    public enum MediaType
    {
        Text = 0,
        File = 1,
        VoiceFile = 2,
        ForwardedText = 3,
        ForwardedFile = 4,
        ForwardedVoiceFile = 5,
        AudioCall = 6,
        VideoCall = 7,
        Reply = 7,
        AudioFile = 8,
        cInfo = 9,
        Normal = 10
    }

    public enum NewChanges
    {
        None = 0,
        Delievery = 1,
        Message = 2,
        Delete = 3
    }
    public enum SendType
    {
        Recieved = 0,
        Sended = 1,
        ReplyRecieved = 2,
        ReplySended = 3,
        ForwardR = 4,
        ForwardS = 5
    }
    public enum Sex
    {
        Female = 0,
        Male = 1,
        Neutral = 2,
        Unknowen = 3
    }
    public enum UserState
    {
        Unknowen = 0,
        Offline = 1,
        Online = 2,
        isTyping = 3,
        RecordingVoice = 4,
        WaitForApprove = 5
    }
}
