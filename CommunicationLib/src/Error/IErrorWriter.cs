/*
 * Declares a sink that receives an exception together with the IError object it concerns.
 */
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Error
{
    public interface IErrorWriter
    {
        void writeError(Exception ex, IError input);
    }
}
