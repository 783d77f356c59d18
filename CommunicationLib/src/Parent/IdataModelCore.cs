/*
 * Declares a data unit with a Guid Code, a read-only type, Data bytes, ForceLog and isCall flags,
 * and an exporter.
 */
using CommunicationLib.Model;
using System;

namespace CommunicationLib.Parent
{
    public interface IdataModelCore
    {
        IClassExporterCore<IdataModelCore> ClassExporter { get; }
        Guid Code { get; set; }
        dataType type { get; }
        bool ForceLog { get; set; }
        bool isCall { get; set; }
        byte[] Data { get; }

    }
}
