/*
 * Builds the request frames for the device's battery and charging-status queries and parses the
 * replies, for a wireless or a wired link described by a Transport. A caller picks
 * WirelessTransport or WiredTransport, sends the bytes from BuildBatteryRequest or
 * BuildStatusRequest, and passes the reply to TryParseBatteryLevel or TryParseChargingState with
 * the same Transport. Both parsers use TryFindHeader to locate a three-byte header at offset 0 or
 * 1, then read a little-endian 16-bit value from the two bytes after it. Results are the
 * BatteryLevel and ChargingState2 value types; a parse failure returns false with error text built
 * from Localization.StringTable.
 */
using System;
using UsbCapture;

namespace Devices2
{
    /// <summary>
    /// All members are static, and the only state is the two Transport values created during static
    /// initialization, so every caller shares one set of routes.
    /// </summary>
    internal static class K100Protocol
    {
        public const int VendorId = 6940;

        public const ushort WirelessProductId = 7083;

        public const ushort WiredProductId = 7132;

        public const string ProductName = "Corsair K100 Air";

        public const string VendorKey = "corsair";

        public const string DeviceKey = "corsair:k100-air";

        public const int HeaderSize = 5;

        public const int FrameSize = 5;

        public const int PollDelayMs = 250;

        public const int ResponseTimeoutMs = 3000;

        /// <summary>
        /// BuildRequest writes this into byte 0 of every request frame.
        /// </summary>
        public const byte StartMarker = 2;

        /// <summary>
        /// Wireless requests carry 9 in byte 1, and replies to them must start with
        /// WirelessResponseRoute (1); the wired pair below uses 8 and 0 the same way.
        /// </summary>
        public const byte WirelessRequestRoute = 9;

        public const byte WirelessResponseRoute = 1;

        public const byte WiredRequestRoute = 8;

        public const byte WiredResponseRoute = 0;

        /// <summary>
        /// Goes into byte 2 of each request; IsHeaderAt checks the reply's second header byte
        /// against the literal 2, the same value.
        /// </summary>
        public const byte ReportMarker = 2;

        public const byte NoFlags = 0;

        /// <summary>
        /// BatteryCommand and StatusCommand go into byte 3 of the request and choose which query is
        /// sent.
        /// </summary>
        public const byte BatteryCommand = 15;

        public const byte StatusCommand = 16;

        /// <summary>
        /// State codes are read from the low byte of the reply value; TryParseChargingState rejects
        /// codes above StateCharged and reports codes 1 and 3 as charging.
        /// </summary>
        public const ushort StateNone = 0;

        public const ushort StateCharging = 1;

        public const ushort StateDischarging = 2;

        public const ushort StateCharged = 3;

        /// <summary>
        /// Upper bound for a battery reading; because the percent is raw / 10, 1000 gives 100 and
        /// 1001 is rejected.
        /// </summary>
        public const ushort MaxRawValue = 1000;

        public static Transport WirelessTransport => wirelessTransport;

        public static Transport WiredTransport => wiredTransport;

        /// <summary>
        /// Passes the display name from the string table, VendorId and WiredProductId to
        /// BatteryTextFormatter.FormatDeviceStatus and returns its text. It takes no transport or
        /// reply data and always passes WiredProductId.
        /// </summary>
        public static string ReadDeviceInfo()
        {
            return BatteryTextFormatter.FormatDeviceStatus(Localization.StringTable.K100DisplayName(), VendorId, WiredProductId);
        }

        /// <summary>
        /// Example: WirelessTransport with length 64 gives 64 bytes starting 2, 9, 2, 15, and every
        /// byte after those four stays zero.
        /// </summary>
        public static byte[] BuildBatteryRequest(Transport transport, int length)
        {
            return BuildRequest(transport, BatteryCommand, length);
        }

        /// <summary>
        /// Same layout as the battery request, with 16 in byte 3; WiredTransport with length 3
        /// gives exactly five bytes: 2, 8, 2, 16, 0.
        /// </summary>
        public static byte[] BuildStatusRequest(Transport transport, int length)
        {
            return BuildRequest(transport, StatusCommand, length);
        }

        /// <summary>
        /// Reply layout from the header offset: route, 2, 0, then the value as low byte and high
        /// byte. On success Percent is raw / 10 rounded down and Raw keeps the reading; on failure
        /// level stays default, with both fields 0.
        /// </summary>
        public static bool TryParseBatteryLevel(Transport transport, ReadOnlySpan<byte> data, out BatteryLevel level, out int offset, out string error)
        {
            level = default(BatteryLevel);
            offset = -1;
            if (!TryFindHeader(transport, data, out offset, out error))
            {
                return false;
            }
            // Header plus two value bytes are required: five bytes when the header is at 0, six
            // when it is at 1. On this failure offset still holds the header position, not -1.
            if (data.Length < offset + 5)
            {
                error = Localization.StringTable.BatteryResponseTooShort() + (offset + 5) + Localization.StringTable.ReceivedSeparator() + data.Length + Localization.StringTable.OffsetSuffix() + offset;
                return false;
            }
            // Little-endian read: bytes 231 and 3 at offset+3 and offset+4 give 231 + 3 * 256 =
            // 999.
            ushort raw = (ushort)(data[offset + 3] | (data[offset + 4] << 8));
            if (raw > MaxRawValue)
            {
                error = Localization.StringTable.BatteryValueOutOfRange() + MaxRawValue + Localization.StringTable.ReceivedSeparator() + raw + Localization.StringTable.OffsetSuffix() + offset;
                return false;
            }
            // Integer division drops the fraction, so raw values 990 through 999 all give 99
            // percent and only 1000 gives 100.
            level = new BatteryLevel(raw / 10, raw);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Uses the same header search, length rule and value position as TryParseBatteryLevel, but
        /// treats the value as a state code. On success State holds the full 16-bit value and
        /// IsCharging comes from its low byte; on failure state stays default.
        /// </summary>
        public static bool TryParseChargingState(Transport transport, ReadOnlySpan<byte> data, out ChargingState2 state, out int offset, out string error)
        {
            state = default(ChargingState2);
            offset = -1;
            if (!TryFindHeader(transport, data, out offset, out error))
            {
                return false;
            }
            if (data.Length < offset + 5)
            {
                error = Localization.StringTable.ChargingResponseTooShort() + (offset + 5) + Localization.StringTable.ReceivedSeparator() + data.Length + Localization.StringTable.OffsetSuffix() + offset;
                return false;
            }
            ushort raw = (ushort)(data[offset + 3] | (data[offset + 4] << 8));
            // Only the low byte is compared with the state codes: value bytes 1 and 1 make raw 257
            // and code 1, so the call succeeds with IsCharging true and State 257.
            byte stateCode = (byte)raw;
            if (stateCode > StateCharged)
            {
                error = Localization.StringTable.UnknownChargingState() + raw.ToString(Localization.StringTable.StateFormat()) + Localization.StringTable.OffsetSuffix() + offset;
                return false;
            }
            // Codes 1 (StateCharging) and 3 (StateCharged) count as charging; 0 (StateNone) and 2
            // (StateDischarging) do not.
            bool isCharging = stateCode == StateCharging || stateCode == StateCharged;
            state = new ChargingState2(isCharging, raw);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Allocates max(5, length) bytes, so the four header bytes plus at least one zero byte
        /// always fit; a length of 0 or below also yields 5 bytes. Bytes from index 4 on are left
        /// at zero.
        /// </summary>
        private static byte[] BuildRequest(Transport transport, byte command, int length)
        {
            int size = Math.Max(5, length);
            byte[] frame = new byte[size];
            frame[0] = StartMarker;
            frame[1] = transport.RequestRoute;
            frame[2] = ReportMarker;
            frame[3] = command;
            return frame;
        }

        /// <summary>
        /// Tries offset 0, then offset 1, and nothing further in. Example for the wireless route:
        /// 1, 2, 0, … matches at 0, while 7, 1, 2, 0, … matches at 1.
        /// </summary>
        private static bool TryFindHeader(Transport transport, ReadOnlySpan<byte> data, out int offset, out string error)
        {
            if (IsHeaderAt(transport, data, 0))
            {
                offset = 0;
                error = string.Empty;
                return true;
            }
            if (data.Length > 1 && IsHeaderAt(transport, data, 1))
            {
                offset = 1;
                error = string.Empty;
                return true;
            }
            offset = -1;
            // The error shows at most the first eight received bytes in hex next to the expected
            // route and the transport name; an empty reply gives an empty byte list.
            int length = Math.Min(data.Length, 8);
            error = Localization.StringTable.HeaderMismatchPrefix() + transport.ResponseRoute.ToString(Localization.StringTable.RouteFormat()) + Localization.StringTable.TransportLabel() + transport.Name + Localization.StringTable.StringAt610() + Localization.StringTable.ReceivedBytesLabel() + ToHex(data.Slice(0, length));
            return false;
        }

        /// <summary>
        /// The length check runs first, so input shorter than offset + 3 returns false instead of
        /// indexing past the end.
        /// </summary>
        private static bool IsHeaderAt(Transport transport, ReadOnlySpan<byte> data, int offset)
        {
            return data.Length >= offset + 3 && data[offset] == transport.ResponseRoute && data[offset + 1] == 2 && data[offset + 2] == 0;
        }

        /// <summary>
        /// BitConverter.ToString gives text such as 01-02-00, and replacing the dashes makes it 01
        /// 02 00.
        /// </summary>
        private static string ToHex(ReadOnlySpan<byte> data)
        {
            return BitConverter.ToString(data.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Both values are built once during static initialization, with names read from the string
        /// table at that moment, and then stay fixed.
        /// </summary>
        private static readonly Transport wirelessTransport = new Transport(Localization.StringTable.WirelessTransportName(), WirelessRequestRoute, WirelessResponseRoute);

        private static readonly Transport wiredTransport = new Transport(Localization.StringTable.WiredTransportName(), WiredRequestRoute, WiredResponseRoute);
    }
    /// <summary>
    /// Immutable value type pairing a display name with the route byte sent in requests and the
    /// route byte expected first in replies; its ToString, equality, hashing and Deconstruct follow
    /// the shape of a positional record.
    /// </summary>
    internal readonly struct Transport : IEquatable<Transport>
    {
        private readonly string name;

        private readonly byte requestRoute;

        private readonly byte responseRoute;

        public Transport(string Name, byte RequestRoute, byte ResponseRoute)
        {
            name = Name;
            requestRoute = RequestRoute;
            responseRoute = ResponseRoute;
        }

        public string Name
        {
            get
            {
                return name;
            }
            init
            {
                name = value;
            }
        }

        public byte RequestRoute
        {
            get
            {
                return requestRoute;
            }
            init
            {
                requestRoute = value;
            }
        }

        public byte ResponseRoute
        {
            get
            {
                return responseRoute;
            }
            init
            {
                responseRoute = value;
            }
        }

        /// <summary>
        /// Produces the type name, the opening text, the labelled members, a space and a closing
        /// brace; PrintMembers always returns true, so the space is always added.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Localization.StringTable.TransportTypeName());
            stringBuilder.Append(Localization.StringTable.RecordOpening());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.NameLabel());
            builder.Append(Name);
            builder.Append(Localization.StringTable.RequestRouteLabel());
            builder.Append(RequestRoute.ToString());
            builder.Append(Localization.StringTable.ResponseRouteLabel());
            builder.Append(ResponseRoute.ToString());
            return true;
        }

        public static bool operator !=(Transport left, Transport right)
        {
            return !(left == right);
        }

        public static bool operator ==(Transport left, Transport right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Mixes the name and both routes in a fixed order, in line with Equals, so equal
        /// transports hash alike; a null name hashes as 0 through the default comparer.
        /// </summary>
        public override int GetHashCode()
        {
            return (System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name) * -1521134295 + System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(requestRoute)) * -1521134295 + System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(responseRoute);
        }

        public override bool Equals(object? obj)
        {
            return obj is Transport && Equals((Transport)obj);
        }

        /// <summary>
        /// The name comparison is ordinal, so transports with identical routes but differently
        /// worded names are not equal.
        /// </summary>
        public bool Equals(Transport other)
        {
            return System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<byte>.Default.Equals(requestRoute, other.requestRoute) && System.Collections.Generic.EqualityComparer<byte>.Default.Equals(responseRoute, other.responseRoute);
        }

        public void Deconstruct(out string name, out byte requestRoute, out byte responseRoute)
        {
            name = Name;
            requestRoute = RequestRoute;
            responseRoute = ResponseRoute;
        }
    }
    /// <summary>
    /// Parsed battery reading: Percent as TryParseBatteryLevel derives it from Raw / 10, and the
    /// unscaled Raw value. The constructor does not check that the two agree.
    /// </summary>
    internal readonly struct BatteryLevel : IEquatable<BatteryLevel>
    {
        private readonly int percent;

        private readonly ushort raw;

        public BatteryLevel(int Percent, ushort Raw)
        {
            percent = Percent;
            raw = Raw;
        }

        public int Percent
        {
            get
            {
                return percent;
            }
            init
            {
                percent = value;
            }
        }

        public ushort Raw
        {
            get
            {
                return raw;
            }
            init
            {
                raw = value;
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Localization.StringTable.BatteryLevelTypeName());
            stringBuilder.Append(Localization.StringTable.RecordOpening());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.PercentLabel());
            builder.Append(Percent.ToString());
            builder.Append(Localization.StringTable.RawLabel());
            builder.Append(Raw.ToString());
            return true;
        }

        public static bool operator !=(BatteryLevel left, BatteryLevel right)
        {
            return !(left == right);
        }

        public static bool operator ==(BatteryLevel left, BatteryLevel right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(percent) * -1521134295 + System.Collections.Generic.EqualityComparer<ushort>.Default.GetHashCode(raw);
        }

        public override bool Equals(object? obj)
        {
            return obj is BatteryLevel && Equals((BatteryLevel)obj);
        }

        public bool Equals(BatteryLevel other)
        {
            return System.Collections.Generic.EqualityComparer<int>.Default.Equals(percent, other.percent) && System.Collections.Generic.EqualityComparer<ushort>.Default.Equals(raw, other.raw);
        }

        public void Deconstruct(out int percent, out ushort raw)
        {
            percent = Percent;
            raw = Raw;
        }
    }
    /// <summary>
    /// Parsed charging flag together with the full 16-bit State it came from; equality needs both
    /// fields to match, so states 1 and 257 differ even though both report charging.
    /// </summary>
    internal readonly struct ChargingState2 : IEquatable<ChargingState2>
    {
        private readonly bool isCharging;

        private readonly ushort state;

        public ChargingState2(bool IsCharging, ushort State)
        {
            isCharging = IsCharging;
            state = State;
        }

        public bool IsCharging
        {
            get
            {
                return isCharging;
            }
            init
            {
                isCharging = value;
            }
        }

        public ushort State
        {
            get
            {
                return state;
            }
            init
            {
                state = value;
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Localization.StringTable.ChargingStateTypeName());
            stringBuilder.Append(Localization.StringTable.RecordOpening());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Localization.StringTable.IsChargingLabel());
            builder.Append(IsCharging.ToString());
            builder.Append(Localization.StringTable.StateLabel());
            builder.Append(State.ToString());
            return true;
        }

        public static bool operator !=(ChargingState2 left, ChargingState2 right)
        {
            return !(left == right);
        }

        public static bool operator ==(ChargingState2 left, ChargingState2 right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isCharging) * -1521134295 + System.Collections.Generic.EqualityComparer<ushort>.Default.GetHashCode(state);
        }

        public override bool Equals(object? obj)
        {
            return obj is ChargingState2 && Equals((ChargingState2)obj);
        }

        public bool Equals(ChargingState2 other)
        {
            return System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isCharging, other.isCharging) && System.Collections.Generic.EqualityComparer<ushort>.Default.Equals(state, other.state);
        }

        public void Deconstruct(out bool isCharging, out ushort state)
        {
            isCharging = IsCharging;
            state = State;
        }
    }
}
