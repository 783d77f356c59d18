/*
 * Integer-backed states for lock status, call answer progress and the quality in which a file is
 * stored.
 */
namespace LanriRa.Models.DBViewModel
{
    public enum lockStatus
    {
        None = 0,
        Locked = 1,
        UnLocked = 2
    }
    public enum AnswerType :int
    {
        Waiting=0,
        Calling=1,
        NoAnswer=2,
        Busy=3,
        IncomingCalling=4,
        Ringing=5,
        Ongoing=6,
        Declined =20

    }
    public enum FileQuality:int
    {
        Orginal=0,
        CompressedImage=1,
        CompressedVideo=2
        
    }
}
