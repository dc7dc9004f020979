/*
 * Builds fixed-header request frames, parses reply frames into id/data Feature entries and reads
 * battery values from them. TryParseFeatures handles the long form and TryParseShortFeatures two
 * compact forms. TryParseReport runs TryParseFeatures, then TryParseBattery on each entry, to find
 * a valid battery level. Multi-byte fields are little-endian through ReadUInt16, and the frame
 * parsers return false once a declared length runs past the buffer. All members are static and
 * share no state.
 */
using System;
using System.Collections.Generic;
using App.Codecs;

namespace App.Devices;

internal static class FrameCodec
{
    public const int ProductId = 3787;
    public const ushort ReceiverId = 8487;
    public const string ModelName = "JBL Quantum 950";
    public const string DongleName = "JBL 2.4G Device";

    /// <summary>
    /// BuildDefaultReport never returns fewer bytes than this.
    /// </summary>
    public const int MinFrameLength = 64;
    public const int PollIntervalMs = 3000;
    /// <summary>
    /// Optional first byte that TryParseFeatures skips before the header.
    /// </summary>
    public const byte FrameStartMarker = 134;

    public static bool IsKnownDevice(
        int productId) => DeviceProfiles2.FindByProductId(productId) != null;

    /// <summary>
    /// Matches only the ProductId constant, while IsKnownDevice asks the profile lookup.
    /// </summary>
    public static bool IsProductId(
        int productId) => productId == ProductId;

    public static string GetDeviceName(
        int productId) => DeviceProfiles2.FindByProductId(productId)?.Name ?? "(unknown)";

    /// <summary>
    /// A requested length of 20 still gives a 64-byte report for feature 13.
    /// </summary>
    public static byte[] BuildDefaultReport(
        int length) => BuildFeatureReport(13, Math.Max(MinFrameLength,
            length));

    public static byte[] BuildFeatureReport(
        ushort featureId,
        int length)
    {
        if (length < 11)
            throw new ArgumentOutOfRangeException();

        byte[] report = new byte[length];
        new byte[] { 0x88, 0x00, 0xDD, 0x01, 0x00, 0x01,
            0x00, 0x02, 0x00, 0, 0 }.CopyTo(report, 0);
        // Little-endian: 0x0102 becomes bytes 0x02, 0x01; every byte after index 10 stays zero.
        report[9] = (byte)featureId;
        report[10] = (byte)(featureId >> 8);
        return report;
    }

    public static byte[] BuildCommandFrame(ushort command, int length)
    {
        if (length < 8)
            throw new ArgumentOutOfRangeException();

        byte[] frame = new byte[length];
        new byte[] { 0x88, 0xAA, 0x06, 0x03, 0x00, 0x01, 0, 0 }.CopyTo(frame, 0);
        frame[6] = (byte)command;
        frame[7] = (byte)(command >> 8);
        return frame;
    }

    /// <summary>
    /// Bytes 0x00, 0xDD give 0xDD00; the caller keeps offset + 1 in range.
    /// </summary>
    static int ReadUInt16(ReadOnlySpan<byte> data, int offset)
        => data[offset] | (data[offset + 1] << 8);

    public static bool TryParseFeatures(
        ReadOnlySpan<byte> data,
        out List<Feature> features,
        out int offset)
    {
        features = [];
        // offset reports whether the marker was skipped (1 or 0); later indexes are relative to
        // the slice.
        offset = data.Length > 0 && data[0] == FrameStartMarker ? 1 : 0;

        data = data[offset..];

        if (data.Length < 10 || ReadUInt16(data, 0) != 0xDD00 ||
            ReadUInt16(data, 2) is not 1 and not 3 ||
            data[4] != 1 || data[5] != 0)
            return false;

        // The length counts from index 8, and the first payload word must have its top bit clear.
        int payloadLength = ReadUInt16(data, 6);
        int end = 8 + payloadLength;

        if (payloadLength < 2 || end > data.Length ||
            (ReadUInt16(data, 8) & 0x8000) != 0)
            return false;

        // Example after the marker: 00 DD 01 00 01 00 07 00 00 00 0D 00 01 00 55 gives end 15 and
        // one entry, id 13 with data 55.
        for (int position = 10; position < end;)
        {
            if (position + 4 > end)
                return false;

            ushort id = (ushort)ReadUInt16(data, position);
            int size = ReadUInt16(data, position + 2);
            position += 4;

            // These ids must carry exactly one byte, so TryParseReport can read Data[0] unchecked.
            // On false, features keeps entries parsed so far.
            if (size > end - position ||
                id is 13 or 14 or 53 or 63 or 69 && size != 1)
                return false;

            features.Add(new(id, data.Slice(position, size).ToArray()));
            position += size;
        }

        return true;
    }

    public static bool TryParseShortFeatures(
        ReadOnlySpan<byte> data,
        out List<Feature> features)
    {
        features = [];

        if (data.Length < 5 ||
            data[0] is < 0x83 or > 0x86 ||
            data[1] != 0xAA)
            return false;

        if (data[2] == 0xAB)
        {
            // Pairs start at index 5 and byte 4 is not read; a count of 5 gives end 9 and two
            // id/value pairs, while an even count fails.
            int shortEnd = 4 + data[3];

            if (data[3] < 1 || shortEnd > data.Length ||
                (shortEnd - 5) % 2 != 0)
                return false;

            for (int index = 5; index < shortEnd; index += 2)
                features.Add(new(data[index], [data[index + 1]]));

            return true;
        }

        if (data[2] != 0x06 || data.Length < 6)
            return false;

        // Length counts from index 5 but entries begin at 6, so byte 5 is skipped; each entry is a
        // 16-bit id, a one-byte size, then data.
        int end = 5 + ReadUInt16(data, 3);

        if (end > data.Length || end < 6)
            return false;

        for (int position = 6; position < end;)
        {
            if (position + 3 > end)
                return false;

            ushort id = (ushort)ReadUInt16(data, position);
            int size = data[position + 2];
            position += 3;

            if (size > end - position || id == 0x1D00 && size != 1 ||
                id == 0x1C00 && size != 2)
                return false;

            features.Add(new(id, data.Slice(position, size).ToArray()));
            position += size;
        }

        return true;
    }

    public static bool TryParseBattery(byte raw, bool hasChargeFlag, out BatteryLevel battery)
    {
        // With the flag, 0xD0 gives 80% and charging; without it, 0xD0 reads as 208 and fails.
        int percent = (hasChargeFlag ? raw & 0x7F : raw);
        battery = new(percent, hasChargeFlag && (raw & 0x80) != 0, raw);
        // battery is set even when the range check fails.
        return percent is >= 0 and <= 100;
    }

    public static bool TryParseReport(
        ReadOnlySpan<byte> data,
        out BatteryLevel battery,
        out int offset,
        out string error)
    {
        battery = default;
        error = "";

        if (!TryParseFeatures(data, out List<Feature> features, out offset))
            return false;

        // Returns on the first id 13 entry in range; if none matches, battery may hold the last
        // rejected value and error stays empty.
        foreach (Feature feature in features)
        {
            if (feature.Id == 0x0D &&
                TryParseBattery(feature.Data[0], true, out battery))
            {
                error = "Extreme Dbb1";
                return true;
            }
        }

        return false;
    }

    public static bool TryParseCaseBattery(ReadOnlySpan<byte> data, out TwsBattery battery)
    {
        battery = default;

        if (data.Length < 7 || data[0] != 0x0B)
            return false;

        // 0B 01 32 FF 00 01 5A gives left 50, right -1, case 90, case charging.
        int left = data[1] == 0xFF ? -1 : data[2];
        int right = data[3] == 0xFF ? -1 : data[4];
        int caseLevel = data[5] == 0xFF ? -1 : data[6];

        // Fails if any level exceeds 100 or all three are absent.
        if (left > 100 || right > 100 || caseLevel > 100 ||
            (left < 0 && right < 0 && caseLevel < 0))
            return false;

        battery = new(left, right, caseLevel, data[5] == 0x01);
        return true;
    }
}

/// <summary>
/// Data comes from ToArray, so it does not depend on the parsed buffer.
/// </summary>
internal readonly record struct Feature(
    ushort Id,
    byte[] Data);
