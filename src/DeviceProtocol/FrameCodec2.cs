/*
 * Recognizes protocol command and acknowledgement codes, allocates minimum-size packet and
 * response buffers, and reads a battery percentage from raw frames into a BatteryStatus2 value.
 * Both parsers try the payload at offset 0 and at offset 1, so a frame with one extra leading byte
 * still parses, and they return the offset that matched. The public TryParse checks two marker
 * bytes and builds a detailed error text. The internal overload separates request and reply
 * layouts, and ChargingParser calls it as a request. Every status produced here has IsCharging
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace DeviceProtocol;

internal static class FrameCodec2
{
    internal static class ResponseBuilder
    {
        public const int StatusCommand = 9370;
        public const ushort ResponseCommand = 0x5C2F;
        public const int DefaultResponseSize = 32;
        public const int ResponseSizeAlt = 32;
        public const int HeaderLengthShort = 13;
        public const int HeaderLengthLong = 14;
        public const int ResponseSizeMinus = 31;
        public const int ResponseSizeMax = 32;
        public const int HeaderLength = 12;
        public const byte ZeroByte = 0;
        public const byte ResponseTag = 0x10;
        public const byte ResponseFlagClear = 0;
        public const byte ResponseFlagSet = 1;

        /// <summary>
        /// Yields the three bytes tag, zero, flag-set in that order, which is not the layout
        /// CreateResponseBuffer writes.
        /// </summary>
        public static ReadOnlySpan<byte> ResponseHeader => new byte[] { ResponseTag, ZeroByte, ResponseFlagSet };

        /// <summary>
        /// Never returns fewer than 32 bytes: a request of 10 gives 32, and 40 gives 40. Byte 1
        /// holds the tag and the rest stay zero.
        /// </summary>
        public static byte[] CreateResponseBuffer(int requestedSize)
        {
            var size = Math.Max(ResponseSizeAlt, requestedSize);
            var buffer = new byte[size];
            buffer[0] = ZeroByte;
            buffer[1] = ResponseTag;
            return buffer;
        }
    }

    internal static class ChargingParser
    {
        public const int ChargingCommand = 14154;
        public const ushort ChargingSubcode = 0xA272;
        public const int ChargingIndexFirst = 1;
        public const int ChargingIndexSix = 6;
        public const int ChargingIndexFourth = 4;
        public const byte ChargingFlagSet = 1;
        public const byte ChargingFlagOn = 1;

        /// <summary>
        /// Passes isRequest true, so the percent is read one byte earlier than in a reply and the
        /// request checks apply.
        /// </summary>
        public static bool TryParse(byte[] data, out BatteryStatus2 status, out int offset, out string error) => FrameCodec2.TryParse(data, true, out status, out offset, out error);
    }

    public const int PrimaryCommand = 0x00003151;
    public const ushort AckCodeA = 0x402D;
    public const ushort AckCodeB = 0x5007;
    public const ushort AckCodeC = 0x402A;
    public const ushort AckCodeD = 0x5055;
    public const ushort AckCodeE = 0x5038;
    public const ushort AckCodeF = 0x5045;

    public const int MinBufferLength = 64;

    public const int FrameTypeRequest = 2;
    public const int FrameTypeReply = 3;

    public const int PayloadIndex = 6;
    public const byte FrameMarker = 0xf7;
    public const byte FlagSet = 1;
    public const byte FlagClear = 2;

    public static bool IsKnownCommand(int command)
    {
        return command == PrimaryCommand || command == ResponseBuilder.StatusCommand || command == ChargingParser.ChargingCommand;
    }

    /// <summary>
    /// Unlike the one-argument overload, ChargingCommand counts here only if DeviceMapping accepts
    /// the command and subcode pair.
    /// </summary>
    public static bool IsKnownCommand(int command, int subcode)
    {
        return command == PrimaryCommand || command == ResponseBuilder.StatusCommand || DeviceMapping.IsSupportedDevice(command, subcode);
    }

    public static bool IsAcknowledgeCode(int code)
    {
        switch (code)
        {
        case AckCodeA:
        case AckCodeB:
        case AckCodeC:
        case AckCodeD:
        case AckCodeE:
        case AckCodeF:
            return true;
        default:
            return false;
        }
    }

    /// <summary>
    /// A code is an acknowledgement only when it arrives with PrimaryCommand.
    /// </summary>
    public static bool IsAcknowledgeCode(int command, int code)
    {
        return command == PrimaryCommand && IsAcknowledgeCode(code);
    }

    public static bool IsStatusCommand(int command)
    {
        return command == ResponseBuilder.StatusCommand;
    }

    /// <summary>
    /// Only the charging command with its exact subcode qualifies; StatusCommand is not accepted by
    /// this overload.
    /// </summary>
    public static bool IsStatusCommand(int command, int subcode)
    {
        return command == ChargingParser.ChargingCommand && subcode == ChargingParser.ChargingSubcode;
    }

    /// <summary>
    /// Size is at least 64 bytes and byte 0 is the frame marker. CreateEmptyBuffer uses the same
    /// sizing but leaves every byte zero.
    /// </summary>
    public static byte[] CreatePacket(int requestedSize)
    {
        var size = Math.Max(MinBufferLength, requestedSize);
        var packet = new byte[size];
        packet[0] = FrameMarker;
        return packet;
    }

    public static byte[] CreateEmptyBuffer(int requestedSize)
    {
        var size = Math.Max(MinBufferLength, requestedSize);
        return new byte[size];
    }

    public static bool TryParse(byte[] data, out BatteryStatus2 status, out int offset, out string error)
    {
        status = default;
        offset = -1;
        error = string.Empty;

        foreach (var start in new[] { 0, 1 })
        {
            // The length check keeps index start+6 in range. For example, [_, _, 55, 1, _, _, 2]
            // matches at start 0 and gives 55 percent.
            if (data.Length > start + PayloadIndex && data[start + 3] == FlagSet && data[start + PayloadIndex] == FlagClear)
            {
                var percent = data[start + 2];
                if (percent < 0 || percent > 100)
                {
                    error = $"{StringTable.aFc()}{percent}{StringTable.aFA()}{start}";
                    return false;
                }
                status = new BatteryStatus2(percent, false);
                offset = start;
                return true;
            }
        }

        // No start offset matched the markers, so the error shows both expected flag values and up
        // to the first 8 bytes in hex for diagnosis.
        error = $"{StringTable.aFD()}{FlagSet.ToString(StringTable.aBN())}{StringTable.aFd()}{FlagClear.ToString(StringTable.aBN())}{StringTable.aFE()}{ToHex(data.Take(Math.Min(data.Length, 8)).ToArray())}";
        return false;
    }

    /// <summary>
    /// Produces space-separated uppercase pairs, such as "0A 1B".
    /// </summary>
    private static string ToHex(IEnumerable<byte> bytes) => BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');

    /// <summary>
    /// On every failure, error keeps the initial table text, and status and offset keep their
    /// defaults.
    /// </summary>
    internal static bool TryParse(byte[] data, bool isRequest, out BatteryStatus2 status, out int offset, out string error)
    {
        status = default;
        offset = -1;
        error = StringTable.agc();

        // A frame longer than 64 bytes that starts with zero is tried at offset 1 first, so the
        // leading zero is treated as padding.
        foreach (var start in data.Length > 64 && data[0] == 0 ? new[] { 1, 0 } : new[] { 0, 1 })
        {
            // Indices up to start+8 are read below, so the frame needs start+9 bytes.
            if (data.Length < start + 9)
                continue;
            if (start == 1 && data[0] != 0)
                continue;

            var frameType = data[start + 6];
            if (frameType < FlagSet || frameType > FlagClear + 1) continue;
            // The checks from here on return false at once instead of trying the other offset.
            if (data[start + 8] == 1) return false;

            if (isRequest)
            {
                // A request needs frame type 1 or 3 and a zero at start+3. A reply needs type 2 or
                // 3 and a zero at start+4.
                if (frameType is not (FlagSet or (FlagClear + 1)) || data[start + FrameTypeRequest + 1] != 0)
                    return false;
            }
            else if (frameType is not (FlagClear or (FlagClear + 1)) || data[start + 4] != 0)
                return false;

            // With data [5, 80, 0, 0, 0, 0, 3, 0, 0] as a request, start is 0, the type is 3 and
            // the byte at index 8 is 0. The percent comes from index 1, so the result is 80 at
            // offset 0.
            var percent = data[start + (isRequest ? FrameTypeRequest - 1 : FrameTypeRequest)];
            if (percent > 100) return false;

            status = new BatteryStatus2(percent, false);
            offset = start;
            error = string.Empty;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Two values are equal exactly when Percent and IsCharging both match, and the hash code
    /// combines the same two fields.
    /// </summary>
    internal readonly struct BatteryStatus2(int Percent, bool IsCharging) : IEquatable<BatteryStatus2>
    {
        public int Percent { get; init; } = Percent;
        public bool IsCharging { get; init; } = IsCharging;

        /// <summary>
        /// The braces, the labels and the single space before the closing brace come from
        /// PrintMembers and the string table.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(StringTable.bnx());
            builder.Append(StringTable.RE());
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.aFb());
            builder.Append(Percent);
            builder.Append(StringTable.aFC());
            builder.Append(IsCharging);
            return true;
        }

        public static bool operator !=(BatteryStatus2 left, BatteryStatus2 right) => !(left == right);

        public static bool operator ==(BatteryStatus2 left, BatteryStatus2 right) => left.Equals(right);

        public override int GetHashCode()
        {
            return EqualityComparer<int>.Default.GetHashCode(Percent) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsCharging);
        }

        public override bool Equals(object? obj) => obj is BatteryStatus2 && Equals((BatteryStatus2)obj);

        public bool Equals(BatteryStatus2 other) => EqualityComparer<int>.Default.Equals(Percent, other.Percent) && EqualityComparer<bool>.Default.Equals(IsCharging, other.IsCharging);

        /// <summary>
        /// Lets callers write var (percent, isCharging) = status.
        /// </summary>
        public void Deconstruct(out int percent, out bool isCharging)
        {
            percent = Percent;
            isCharging = IsCharging;
        }
    }
}
