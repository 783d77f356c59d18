/*
 * Size units from B to TB, valued 0 to 4 in that order.
 */
namespace CommunicationLib.Model
{
    public enum SizeName
    {
        B,
        KB,
        MB,
        GB,
        TB
    }
}
