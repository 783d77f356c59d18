/*
 * Connection kinds with explicit values 0 to 4.
 */
using System;

namespace CommunicationLib.Model
{
    public enum ConnectionType
    {
        Text = 0,
        Byte = 1,
        File = 2,
        Database = 3,
        tcp = 4
    }
}
