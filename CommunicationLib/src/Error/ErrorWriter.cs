using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Error
{
    public class ErrorWriter : IErrorWriter
    {
        public void writeError(Exception ex, IError input)
        {
            // Only the message is kept, and it replaces any earlier error.
            if (input != null && ex != null)
                input.currentError = ex.Message;
        }
    }
}
