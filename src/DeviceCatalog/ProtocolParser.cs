/*
 * Frames fixed-layout HID reports for a JSON query protocol and reassembles chunked JSON replies.
 * Each report starts with 0x02 and a doubled banner byte. Bytes 3 and 4 hold the carrier index and
 * count, up to 13 payload bytes follow from byte 5, and a doubled terminator sits at bytes 19 and
 * 20. An instance keeps the carriers it has received between TryParseValues calls until a full set
 * can be joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Localization;

namespace DeviceCatalog;

/// <summary>
/// Long HID report framing and reassembly of chunked JSON responses.
/// </summary>
internal sealed class ProtocolParser
{
    private readonly Dictionary<int, byte[]> _longReports = new();
    private int _expectedCarrierCount;

    /// <summary>
    /// Splits one JSON query command into two carrier reports.
    /// </summary>
    public static byte[][] BuildInitPackets(int queryId, int packetLength)
    {
        // Only query ids 3 and 4 are accepted; the same ids choose which fields TryParseValues
        // reads.
        if (queryId is not (3 or 4))
        {
            throw new ArgumentOutOfRangeException(nameof(queryId));
        }

        const int MaximumCarrierPayload = 13;
        var command = Encoding.ASCII.GetBytes(StringTable.BUX() + queryId.ToString() + StringTable.BUx());
        // The command is cut into two carriers of at most 13 bytes each. For example, a 20-byte
        // command puts bytes 0–12 in carrier 0 and bytes 13–19 in carrier 1, both marked with a
        // count of 2.
        return Enumerable.Range(0, 2)
            .Select(index => BuildReport(
                0xEE,
                0xEF,
                index,
                2,
                command.AsSpan(
                    index * MaximumCarrierPayload,
                    Math.Min(MaximumCarrierPayload, command.Length - index * MaximumCarrierPayload)),
                packetLength))
            .ToArray();
    }

    public static byte[] BuildPacket(int packetLength)
    {
        // A single-carrier report with banner 0xBB, terminator 0xBF and an empty payload.
        return BuildReport(0xBB, 0xBF, 0, 1, default, packetLength);
    }

    private static byte[] BuildReport(byte banner, byte terminator, int carrierOffset, int carrierCount, ReadOnlySpan<byte> carrierPayload, int packetLength)
    {
        // At least 21 bytes are needed to hold the terminator at index 20.
        if (packetLength < 21)
        {
            throw new ArgumentOutOfRangeException(nameof(packetLength));
        }

        var report = new byte[packetLength];
        report[0] = 0x02;
        report[1] = report[2] = banner;
        report[3] = unchecked((byte)carrierOffset);
        report[4] = unchecked((byte)carrierCount);
        carrierPayload.CopyTo(report.AsSpan(5));

        report[19] = report[20] = terminator;
        return report;
    }

    /// <summary>
    /// Recognises the 0x55/0x5F framed header with a carrier index below 128.
    /// </summary>
    public static bool IsPacketHeader(ReadOnlySpan<byte> report)
    {
        return report.Length >= 21 && report[0] == 0x02 && report[1] == 0x55 &&
               report[2] == 0x55 && report[3] < 128 &&
               report[19] == 0x5F && report[20] == 0x5F;
    }

    /// <summary>
    /// Collects ee/ef carrier reports and parses the reassembled JSON response.
    /// Invalid packets leave state untouched, while an incoherent carrier count
    /// or a changed carrier clears the partial response.
    /// </summary>
    public bool TryParseValues(ReadOnlySpan<byte> report, int supportedQueryId, out Dictionary<string, int> values)
    {
        values = new Dictionary<string, int>(StringComparer.Ordinal);
        if (report.Length < 21 || report[0] != 0x02 ||
            report[1] != 0xEE || report[2] != 0xEE ||
            report[18] != 0x00 ||
            report[19] != 0xEF || report[20] != 0xEF)
        {
            return false;
        }

        // The count must be 1 to 128 and the index must be below it. Other reports are ignored
        // without touching the stored carriers.
        var carrierIndex = report[3];
        var carrierCount = report[4];
        if (carrierCount is < 1 or > 128 || carrierIndex >= carrierCount)
        {
            return false;
        }

        // A report announcing a different total starts a fresh reply and discards the carriers
        // gathered so far.
        if (_expectedCarrierCount != 0 && _expectedCarrierCount != carrierCount)
        {
            _longReports.Clear();
            _expectedCarrierCount = 0;
        }

        _expectedCarrierCount = carrierCount;
        var payload = report.Slice(5, 13).ToArray();
        // Repeating a carrier with the same bytes is harmless. Different bytes for an index
        // already stored mean the reply is inconsistent, so everything is dropped.
        if (_longReports.TryGetValue(carrierIndex, out var previous) &&
            !previous.SequenceEqual(payload))
        {
            _longReports.Clear();
            _expectedCarrierCount = 0;
            return false;
        }
        _longReports[carrierIndex] = payload;

        if (_longReports.Count != carrierCount)
        {
            return false;
        }

        // Carriers are joined in index order and the state is reset before parsing, so a failed
        // parse never leaves a stale set behind.
        var bytes = Enumerable.Range(0, carrierCount).SelectMany(GetCarrier).ToArray();
        _longReports.Clear();
        _expectedCarrierCount = 0;
        // The JSON text ends at the first zero byte, or spans all carriers when there is none.
        var length = Array.IndexOf(bytes, (byte)0);
        if (length < 0)
        {
            length = bytes.Length;
        }

        // Everything after the first NUL must be zero padding.
        if (bytes.AsSpan(length).ToArray().Any(it => it != 0))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(bytes.AsMemory(0, length));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Query 3 reads B3power, and any other id reads BBpower and Power5. Only integer
            // values from 0 to 100 are kept, and success needs at least one of them.
            foreach (var property in supportedQueryId == 3
                ? new[] { "B3power" }
                : new[] { "BBpower", "Power5" })
            {
                if (document.RootElement.TryGetProperty(property, out var value) &&
                    value.ValueKind == JsonValueKind.Number &&
                    value.TryGetInt32(out var percentage) &&
                    percentage is >= 0 and <= 100)
                {
                    values[property] = percentage;
                }
            }

            return values.Count != 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private IEnumerable<byte> GetCarrier(int index) => _longReports[index];
}
