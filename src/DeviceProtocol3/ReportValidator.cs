/*
 * Pure encoding and decoding for the headset's battery protocol. It matches the device by VID and
 * PID, checks report layouts, builds the 64-byte battery request for a sequence value and parses
 * the reply, with or without a leading report-ID byte.
 */
using System.Buffers.Binary;
using EasyBluetooth.Services;
using HidSharp;
using HidSharp.Reports;
using Localization;

namespace DeviceProtocol3;

/// <summary>
/// Logitech ASTRO A50 第 1 代协议常量与纯逻辑(无 I/O)。
/// </summary>
internal static class ReportValidator
{
    /// <summary>USB VID。</summary>
    public const int VendorId = 0x9886;

    /// <summary>ASTRO A50 第 1 代自身的 PID。</summary>
    public const int ProductId = 0x002C;

    public const string DeviceName = "Logitech ASTRO A50";

    public const string DeviceSlug = "logitech-astro-a50";

    /// <summary>不含报告 ID 前缀的报告长度。</summary>
    public const int ReportSize = 64;

    public const int DefaultTimeoutMs = 3_000;

    public static bool IsMatchingDevice(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    public static bool IsReportLayoutValid(bool reportsUseId, int reportId, int length)
    {
        // With report IDs, only report 2 of exactly 64 bytes passes; without them, only report 0
        // of exactly 65 bytes passes.
        if (reportId == (reportsUseId ? 2 : 0))
        {
            return length == (reportsUseId ? ReportSize : 65);
        }

        return false;
    }

    public static byte[] BuildCommand(byte sequence, bool withReportIdPrefix)
    {
        // The sequence must be a multiple of 64, as DeviceCandidate.NextSequence produces; the
        // reply echoes it with the low bit set.
        if ((sequence & 63) != 0)
        {
            throw new ArgumentOutOfRangeException(StringTable.SequenceArgumentName());
        }

        var offset = withReportIdPrefix ? 1 : 0;
        // Example: BuildCommand(64, true) returns 65 bytes, namely 0, 2, 124, 64 followed by
        // zeros.
        var buffer = new byte[ReportSize + offset];
        buffer[offset] = 2;
        buffer[offset + 1] = 124;
        buffer[offset + 2] = sequence;
        return buffer;
    }

    public static bool TryParseResponse(
        ReadOnlySpan<byte> response,
        byte sequence,
        bool withReportIdPrefix,
        out int level,
        out bool charging,
        out byte rawStatus)
    {
        level = -1;
        charging = false;
        rawStatus = 0;
        var offset = withReportIdPrefix ? 1 : 0;
        if ((sequence & 63) != 0
            || response.Length != ReportSize + offset
            || withReportIdPrefix && response[0] != 0
            || response[offset] != 2
            || response[offset + 1] != 2
            || response[offset + 2] != (sequence | 1))
        {
            return false;
        }

        rawStatus = response[offset + 3];
        // The low seven bits carry the level and the top bit the charging flag. Status 213 gives
        // level 85 while charging; status 127 gives 127, which fails the range check below.
        var value = rawStatus & 127;
        if (value > 100)
        {
            return false;
        }

        level = value;
        charging = (rawStatus & 128) != 0;
        return true;
    }
}
