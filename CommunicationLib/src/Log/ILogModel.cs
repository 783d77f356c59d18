/*
 * Declares one log entry with its LogState, time, original and new data, connection config and
 * connection code; readData returns T and takes a newData flag.
 */
using CommunicationLib.Model;
using CommunicationLib.Parent;
using System;

namespace CommunicationLib.Log
{
    public interface ILogModel<T> where T : class
    {
        LogState State { get; set; }
        DateTime time { get; set; }
        IdataModelCore Data { get; set; }
        IdataModelCore NewData { get; set; }
        IConfigConnection config { get; set; }
        Guid ConnectionCode { get; set; }
        T readData(bool newData = false);
    }
}
