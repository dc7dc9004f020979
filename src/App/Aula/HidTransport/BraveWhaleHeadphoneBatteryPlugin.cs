/*
 * Defines a battery plugin that publishes a fixed static manifest and hands out a battery
 * provider, plus a table of byte-level battery probe commands with builders and parsers for them.
 * GetCommandOrder picks which probe commands to try for a product id and a previously seen
 * protocol kind. BuildQuery and BuildPreludeQuery zero-pad a command header into a request of at
 * least 64 bytes. TryParseResponse sends the reply to one of two parsers, which look for a
 * matching pattern at offset 0 or 1 and extract the charge percent and charging state. The
 * commands are immutable record structs exposed as shared static properties.
 */
using EasyBluetooth.Services.Providers;
using UsbCapture;

namespace App.Aula.HidTransport
{
    /// <summary>
    /// Battery plugin.
    /// </summary>
    public sealed class BatteryPlugin : PluginBase
    {
        /// <summary>
        /// Every instance reports the same shared static manifest.
        /// </summary>
        PluginManifest PluginBase.Metadata => s_metadata;

        /// <summary>
        /// Each call constructs a new provider; nothing is cached here.
        /// </summary>
        public IBatteryProvider CreateBatteryProvider()
        {
            return new CherryBatteryProvider();
        }

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Declares version 1.0.0, marks the plugin as 2.4G with no authorization, and lists two
        /// supported device identifiers as strings.
        /// </summary>
        public static readonly PluginManifest s_metadata = new()
        {
            Id = "melvidex.plugin.bravewhale.headphone",
            BrandName = "BraveWhale",
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = "BraveWhale 耳机电量读取插件，支持 USB 接收器电量显示。",
            DescriptionEn = "BraveWhale headphone battery plugin with USB receiver battery support.",
            SupportedDevices = ["9200", "9203"],
            Author = "EasyBluetooth Community"
        };
    }
}

namespace Devices2
{
    /// <summary>
    /// Battery query helpers.
    /// </summary>
    internal static class BatteryCommands
    {
        /// <summary>
        /// BuildQuery takes the larger of this and the caller's minimum, so a minimum of 32 gives
        /// 64 bytes and a minimum of 65 gives 65.
        /// </summary>
        public const int MinimumRequestBytes = 64;
        public const int BraveWhaleVid = 0x046A;
        public const ushort UsbReceiverPid = 0x00E3;
        /// <summary>
        /// GetCommandOrder compares this value with the product id, and a match limits probing to
        /// the MX82 command.
        /// </summary>
        public const ushort Mx82ServiceId = 0x012F;
        public const int PrefixLength = 8;
        public const int ChargingOffset = 9;
        public const int ChannelOne = 1;
        public const int ChannelThree = 3;
        public const int ChannelFour = 4;
        public const int ChannelSix = 6;
        public const int ChannelEight = 8;
        public const int ChannelLimit = 200;
        public const byte KindQuery = 0;
        public const byte KindResponse = 1;
        public const byte ChargingFlagNotCharging = 0x00;
        public const byte ChargingFlagCharging = 0x01;
        /// <summary>
        /// TryParseMx82Response uses this as a required marker at offset+6, not as a charging
        /// indicator.
        /// </summary>
        public const byte ChargingFlag = 0x01;
        public const byte AckMaximum = 0xFF;

        /// <summary>
        /// The query and response headers are identical, and none of the bytes is a wildcard, so
        /// every header byte must echo exactly.
        /// </summary>
        public static ProbeCommand Legacy { get; } = new(
            Kind: BatteryProtocolType.BraveWhaleLegacy,
            Name: "legacy",
            QueryHeader: new byte[] { 0x04, 0x20, 0x00, 0x1A, 0x06 },
            ResponseHeader: new byte?[] { 0x04, 0x20, 0x00, 0x1A, 0x06 },
            PreludeCommand: null);

        /// <summary>
        /// AckIndex 8 and AckValue 0xFF describe the expected acknowledgement byte;
        /// BuildPreludeQuery builds the request.
        /// </summary>
        public static AcknowledgeCommand Variant9APrelude { get; } = new(
            Name: "variant9A-prelude",
            QueryHeader: new byte[] { 0x04, 0xAA, 0x00, 0xAA },
            ResponseHeader: new byte?[] { 0x04, 0xAA, 0x00, 0xAA },
            AckIndex: 8,
            AckValue: 0xFF);

        /// <summary>
        /// The reply pattern differs from the query: byte 1 may be anything and byte 2 must be
        /// 0x55.
        /// </summary>
        public static ProbeCommand Variant9A { get; } = new(
            Kind: BatteryProtocolType.BraveWhaleVariant9A,
            Name: "variant9A",
            QueryHeader: new byte[] { 0x04, 0xA0, 0x00, 0x9A, 0x06 },
            ResponseHeader: new byte?[] { 0x04, null, 0x55, 0x9A, 0x06 }, // null = wildcard
            PreludeCommand: Variant9APrelude);

        /// <summary>
        /// BuildQuery places the single header byte at index 1. The response header is empty
        /// because the MX82 parser checks fixed positions instead.
        /// </summary>
        public static ProbeCommand Mx82 { get; } = new(
            Kind: BatteryProtocolType.BraveWhaleMx82,
            Name: "MX82",
            QueryHeader: new byte[] { 0xF7 },
            ResponseHeader: [],
            PreludeCommand: null);

        /// <summary>
        /// A null kind becomes the enum's zero value through GetValueOrDefault. Legacy is tried
        /// first unless the kind is Variant9A. A pid of 0x012F returns only MX82, whatever the
        /// kind.
        /// </summary>
        public static IReadOnlyList<ProbeCommand> GetCommandOrder(int pid, BatteryProtocolType? kind)
        {
            if (pid == Mx82ServiceId)
            {
                return [Mx82];
            }

            if (kind.GetValueOrDefault() != BatteryProtocolType.BraveWhaleVariant9A)
            {
                return [Legacy, Variant9A];
            }

            return [Variant9A, Legacy];
        }

        public static byte[] BuildQuery(ProbeCommand protocol, int minimumLength)
        {
            // The new array is zero-filled, so every byte after the header stays 0.
            var requestSize = Math.Max(MinimumRequestBytes, minimumLength);
            var request = new byte[requestSize];

            // For a 64-byte request, MX82 gives 00 F7 00 …, while legacy gives 04 20 00 1A 06 00
            // ….
            if (protocol.Kind == BatteryProtocolType.BraveWhaleMx82)
            {
                request[0] = 0x00;
                Array.Copy(
                    protocol.QueryHeader,
                    0,
                    request,
                    1,
                    protocol.QueryHeader.Length);
            }
            else
            {
                Array.Copy(
                    protocol.QueryHeader,
                    request,
                    protocol.QueryHeader.Length);
            }

            return request;
        }

        /// <summary>
        /// The prelude header is always copied to offset 0.
        /// </summary>
        public static byte[] BuildPreludeQuery(AcknowledgeCommand prelude, int minimumLength)
        {
            var requestSize = Math.Max(MinimumRequestBytes, minimumLength);
            var request = new byte[requestSize];
            Array.Copy(
                prelude.QueryHeader,
                request,
                prelude.QueryHeader.Length);

            return request;
        }

        /// <summary>
        /// On failure the sample is default, the offset is -1 and the diagnostic holds the reason.
        /// </summary>
        public static bool TryParseResponse(
            byte[] response,
            ProbeCommand protocol,
            out BatteryStatus2 sample,
            out int matchedOffset,
            out string diagnostic)
        {
            if (protocol.Kind == BatteryProtocolType.BraveWhaleMx82)
            {
                return TryParseMx82Response(response, out sample, out matchedOffset, out diagnostic);
            }

            return TryParseAckResponse(response, protocol, out sample, out matchedOffset, out diagnostic);
        }

        private static bool TryParseAckResponse(
            byte[] response,
            ProbeCommand protocol,
            out BatteryStatus2 sample,
            out int matchedOffset,
            out string diagnostic)
        {
            sample = default;
            matchedOffset = -1;
            diagnostic = string.Empty;

            // Offset 1 allows for one extra leading byte in the reply; the first offset that
            // matches wins.
            foreach (var offset in new[] { 0, 1 })
            {
                // Index offset+9 must exist, so offset 0 needs at least 10 bytes and offset 1
                // needs 11.
                if (response.Length <= offset + 9)
                {
                    continue;
                }

                var headerMatches = true;
                for (var index = 0; index < protocol.ResponseHeader.Length; index++)
                {
                    var expected = protocol.ResponseHeader[index];
                    // Null entries are wildcards and skip the comparison.
                    if (expected is not null && response[offset + index] != expected.Value)
                    {
                        headerMatches = false;
                        break;
                    }
                }

                if (!headerMatches)
                {
                    continue;
                }

                // With a matched header at offset 0, bytes 8–9 of 55 01 give 85 percent, charging.
                int percent = response[offset + 8];
                // An out-of-range value returns false at once, without trying the next offset.
                if (percent is < 0 or > 100)
                {
                    diagnostic = $"响应无效：电量值不在 0～100 范围内：{percent}，位置 {offset}";
                    return false;
                }

                var chargingFlag = response[offset + 9];
                // Only 0x00 and 0x01 are accepted; any other flag fails immediately.
                if (chargingFlag != ChargingFlagNotCharging && chargingFlag != ChargingFlagCharging)
                {
                    diagnostic = $"响应无效：充电状态标志未知：0x{chargingFlag:X2}，位置 {offset}";
                    return false;
                }

                sample = new BatteryStatus2(percent, chargingFlag == ChargingFlagCharging);
                matchedOffset = offset;
                return true;
            }

            // The diagnostic shows the expected header, with ?? for wildcards, and the first
            // header-length-plus-two received bytes.
            diagnostic = $"响应无效：未匹配 {FormatHeader(protocol.ResponseHeader)}，收到 {FormatBytes(response.Take(Math.Min(response.Length, protocol.ResponseHeader.Length + 2)))}";
            return false;
        }

        private static bool TryParseMx82Response(
            byte[] response,
            out BatteryStatus2 sample,
            out int matchedOffset,
            out string diagnostic)
        {
            sample = default;
            matchedOffset = -1;
            diagnostic = string.Empty;

            foreach (var offset in new[] { 0, 1 })
            {
                // Requires more than offset+6 bytes, 00 at offset+3, 01 at offset+4 and 01 at
                // offset+6. At offset 0, F7 4B xx 00 01 xx 01 gives 75 percent.
                if (response.Length <= offset + 6 ||
                    response[offset + 3] != 0x00 ||
                    response[offset + 4] != 0x01 ||
                    response[offset + 6] != ChargingFlag)
                {
                    continue;
                }

                int percent = response[offset + 1];
                if (percent is < 0 or > 100)
                {
                    diagnostic = $"响应无效：电量值不在 0～100 范围内：{percent}，位置 {offset}";
                    return false;
                }

                // Charging is always reported false, because byte offset+6 serves as the match
                // marker.
                sample = new BatteryStatus2(percent, false);
                matchedOffset = offset;
                return true;
            }

            // At most the first 8 received bytes are shown.
            diagnostic = $"响应无效：未按 F7 匹配电量响应，收到 {FormatBytes(response.Take(Math.Min(response.Length, 8)))}";
            return false;
        }

        private static string FormatBytes(IEnumerable<byte> bytes)
        {
            // Turns BitConverter's 04-20-00 into 04 20 00.
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }

        private static string FormatHeader(IEnumerable<byte?> bytes)
        {
            // Wildcard entries print as ?? and the others as two hex digits.
            return string.Join(" ", bytes.Select(static value => value?.ToString("X2") ?? "??"));
        }

        internal readonly record struct BatteryStatus2(int Percent, bool IsCharging);

        /// <summary>
        /// PreludeCommand defaults to null; only Variant9A sets one.
        /// </summary>
        internal readonly record struct ProbeCommand(
            BatteryProtocolType Kind,
            string Name,
            byte[] QueryHeader,
            byte?[] ResponseHeader,
            AcknowledgeCommand? PreludeCommand = null);

        internal readonly record struct AcknowledgeCommand(
            string Name,
            byte[] QueryHeader,
            byte?[] ResponseHeader,
            int AckIndex,
            byte AckValue);
    }
}
