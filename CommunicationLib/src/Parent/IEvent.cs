/*
 * Declares the From and Local configs that client event objects carry.
 */
using CommunicationLib.Parent;
using CommunicationLib.TCP;

namespace CommunicationLib.Parent
{
    public interface IEvent
    {
        IConfigConnection From { get; set; }
        IConfigConnection Local { get; set; }

    }
}
