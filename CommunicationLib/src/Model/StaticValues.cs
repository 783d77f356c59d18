/*
 * Holds the shared file extension string stored as lockformat.
 */
namespace CommunicationLib.Model
{
    public static class StaticValues
    {
        public static readonly string lockformat = ".fnhlck";
    }
}
