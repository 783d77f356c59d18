/*
 * Exposes ConnectionCode read-only; setConnectionCode is the only declared way to change it.
 */
using CommunicationLib.Model;
using System;

namespace CommunicationLib.Parent
{
    public interface IClient
    {
        Guid ConnectionCode { get;}
        void setConnectionCode(Guid _ConnectionCode);
    }
}
