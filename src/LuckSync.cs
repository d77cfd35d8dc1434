using System;
using System.Buffers.Binary;
using Unity.Collections;
using Unity.Netcode;

namespace BrigadePartyStats;

sealed partial class LuckSync
{
    void Send(ulong targetClientId, ulong clientId, LuckReport report, bool relay)
    {
        // The payload is what Read and Decode take back: a report is 12 bytes (8 object id + 4 Luck); a
        // relay is 20, the client id before the report.
        Span<byte> data = stackalloc byte[relay ? RelaySize : ReportSize];
        if (relay) BinaryPrimitives.WriteUInt64LittleEndian(data, clientId);
        var payload = data[(data.Length - ReportSize)..];
        BinaryPrimitives.WriteUInt64LittleEndian(payload, report.ObjectId);
        BinaryPrimitives.WriteInt32LittleEndian(payload[sizeof(ulong)..], report.Value);

        using var writer = new FastBufferWriter(data.Length, Allocator.Temp);
        foreach (byte value in data) writer.WriteByteSafe(value);
        messages!.SendNamedMessage(relay ? RelayMessage : ReportMessage, targetClientId, writer);
    }
}
