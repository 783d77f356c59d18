/*
 * Declares a settable currentError text, which the client and listener model interfaces extend.
 */
namespace CommunicationLib.Parent
{
    public interface IError
    {
        string currentError { get; set; }
    }
}
