/*
 * Adds a typed dataReader of type T to the core data model.
 */
namespace CommunicationLib.Parent
{
    public interface IdataModel<T> : IdataModelCore where T : class
    {
        T dataReader { get; }

    }
}
