/*
 * Log states, most of which take the value of the same-named OrderType member, so a cast between
 * the two enums keeps the state. The rest are fixed here: None is -1, Compressing is -20, and
 * Downloaded, Accept, Resume, Sending, Start and Error run from -21 to -26.
 */
namespace CommunicationLib.Model
{
    public enum LogState
    {
        Compressing = -20,
        None = -1,
        OK = OrderType.OK,
        Failed = OrderType.Failed,
        Resend = OrderType.Resend,
        Done = OrderType.Done,
        Waiting = OrderType.Waiting,
        FilePrepairing = OrderType.FilePrepairing,
        SendFile = OrderType.SendFile,
        SendingFile = OrderType.SendingFile,
        CancelFile = OrderType.CancelFile ,
        GetMessageOK = OrderType.GetMessageOK,
        CheckArchive = OrderType.CheckArchive,
        WaitingForAnAnswer = OrderType.WaitingForAnAnswer,
        RecievingFile = OrderType.RecievingFile,
        Canceled = OrderType.Canceled,
        DoneFile = OrderType.DoneFile,
        FilePrepairingSended = OrderType.FilePrepairingSended,
        ConnectionCheck = OrderType.ConnectionCheck,
        GetFilePartOK = OrderType.GetFilePartOK,
        Unlocking = OrderType.Unlocking,
        Downloaded = -21,
        Accept = -22,
        Resume = -23,
        Sending = -24,
        Start = -25,
        Error = -26
    }
}
