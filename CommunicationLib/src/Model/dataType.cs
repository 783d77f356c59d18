/*
 * Data kinds numbered from 1, so default(dataType), which is 0, names no member.
 */
namespace CommunicationLib.Model
{
    public enum dataType
    {
        Data = 1,
        Order = 2,
        Log = 3,
        Code = 4
    }
}
