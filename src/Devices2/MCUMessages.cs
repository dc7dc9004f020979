/*
 * Encodes and decodes the raw HID reports of one headset and its 2.4G receiver, and registers a
 * plugin that exposes a battery provider. HeadsetProtocol holds the report layout constants,
 * builds the 72-byte request packet and turns an incoming report into a BatteryStatus2. That
 * status carries either a percentage or a charging trend. Raw level bytes gathered over repeated
 * reads can be reduced with GetMedian or TryGetLevelSummary, which also tells whether recent
 * readings agree.
 */
using EasyBluetooth.Services.Providers;
using Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using UsbCapture;

namespace Devices2
{
    /// <summary>
    /// Stateless helpers: each method depends only on its arguments and the constants below.
    /// </summary>
    internal static class HeadsetProtocol
    {
        /// <summary>
        /// 当前支持的 VID。
        /// </summary>
        public const int Vid = 0x09DA;

        /// <summary>
        /// 当前支持的 PID。
        /// </summary>
        public const ushort Pid = 0x77BD;

        /// <summary>
        /// R90 Plus 产品名。
        /// </summary>
        public const string DeviceName = "Bloody R90 Plus";

        /// <summary>
        /// 官方接收器 USB 描述。
        /// </summary>
        public const string ReceiverName = "Bloody 2.4G Device";
        public const string DeviceNameFragment = "bloody";

        /// <summary>
        /// 输出报告长度。
        /// </summary>
        public const int ReportLength = 72;

        /// <summary>
        /// 输入报告的最小长度。
        /// </summary>
        public const int MinPayloadLength = 16;

        /// <summary>
        /// 常规读取间隔。
        /// </summary>
        public const int ReadIntervalMs = 250;

        public const int ResponseTimeoutMs = 3_000;

        public const int LongTimeoutMs = 18_000;

        public const int RetryCount = 5;

        public const int ReadAttempts = 4;

        /// <summary>
        /// Byte 0 of every parsed report must equal HeaderMarker. Byte 1 then selects the layout:
        /// LevelReportCode for a percentage report, StatusReportId for a charging-trend report.
        /// </summary>
        public const byte HeaderMarker = 0x07;
        public const byte BatteryResultReportId = 0x09;
        public const byte LevelReportCode = 0x08;
        public const byte StatusReportId = 0x09;
        public const byte ChargingFlag = 0x80;
        public const byte ProtocolVersion = 0x01;
        public const byte KindMask = 0xC0;
        public const byte ChargingPattern = 0x80;
        public const byte DischargingBit = 0x40;
        public const ushort HidVersionNumber = 0x0307;
        public const ushort RequestReportTypeAndCount = 0x0002;

        public static bool IsVendorId(int vendorId)
            => vendorId == Vid;

        public static bool IsProductId(int productId)
            => productId == Pid;

        /// <summary>
        /// Any product ID other than Pid yields the receiver name text.
        /// </summary>
        public static string GetDeviceName(int productId)
            => IsProductId(productId) ? StringTable.DeviceNameText() : StringTable.ReceiverNameText();

        /// <summary>
        /// Each call allocates a fresh zero-filled 72-byte array with only bytes 0, 1 and 8 set, so
        /// callers may modify it freely.
        /// </summary>
        public static byte[] BuildInitPacket()
        {
            byte[] payload = new byte[ReportLength];
            payload[0] = HeaderMarker;
            payload[1] = BatteryResultReportId;
            payload[8] = ProtocolVersion;
            return payload;
        }

        /// <summary>
        /// Halves the raw byte, rounding up through the +1, and caps it at 100: raw 0 gives 0, raw
        /// 99 gives 50, raw 199 gives 100, and raw 255 gives 128, clamped to 100.
        /// </summary>
        public static int ToPercent(byte rawValue)
            => Math.Clamp((rawValue + 1) / 2, 0, 100);

        public static bool TryParseStatus(
            ReadOnlySpan<byte> report,
            out BatteryStatus2 status,
            out string error)
        {
            status = default;
            // This check guarantees indexes 0 through 15 exist for the fixed reads and the 16-byte
            // slice below. Status stays default on every failure path.
            if (report.Length < MinPayloadLength)
            {
                error = $"{StringTable.ReportTooShortPrefix()}{MinPayloadLength}{StringTable.ReportTooShortSeparator()}{report.Length}";
                return false;
            }

            if (report[0] != HeaderMarker)
            {
                error = $"{StringTable.UnexpectedHeaderPrefix()}{HeaderMarker.ToString(StringTable.HexByteFormat())}{StringTable.ActualValueSeparator()}{report[0].ToString(StringTable.HexByteFormat())}";
                return false;
            }

            if (report[1] == LevelReportCode)
            {
                // A level report needs this exact frame: byte 2 equal to ChargingFlag, bytes 3, 5,
                // 6 and 7 zero, and byte 8 equal to ProtocolVersion. Byte 4 is the only variable
                // byte.
                if (report[2] != ChargingFlag ||
                    report[3] != 0 ||
                    report[5] != 0 ||
                    report[6] != 0 ||
                    report[7] != 0 ||
                    report[8] != ProtocolVersion)
                {
                    // Only the first 16 bytes are dumped, so the message length stays bounded
                    // however long the report is.
                    error = StringTable.InvalidLevelReportPrefix() + FormatReport(report[..MinPayloadLength]);
                    return false;
                }

                byte rawValue = report[4];
                status = BatteryStatus2.ForPercent(rawValue, ToPercent(rawValue));
                error = string.Empty;
                return true;
            }

            if (report[1] == StatusReportId)
            {
                // The top two bits of byte 5 carry the trend. For example, 0x85 masks to 0x80
                // (charging) and 0x45 to 0x40 (discharging), while 0xC5 and 0x05 mask to 0xC0 and
                // 0x00 and are rejected.
                byte rawBatteryValue = report[5];
                byte trendPattern = (byte)(rawBatteryValue & KindMask);
                if (trendPattern != ChargingFlag && trendPattern != DischargingBit)
                {
                    error = $"{StringTable.InvalidStatusBytePrefix()}{rawBatteryValue.ToString(StringTable.HexByteFormat())}{StringTable.StatusPatternSeparator()}{trendPattern.ToString(StringTable.HexByteFormat())}";
                    return false;
                }

                // The unmasked byte, trend bits included, is kept as RawValue, and Percent stays 0
                // for this kind.
                status = BatteryStatus2.ForCharging(
                    rawBatteryValue,
                    trendPattern == ChargingFlag);
                error = string.Empty;
                return true;
            }

            // Reached when byte 1 matches neither code; the message names both expected codes and
            // the actual one.
            error = $"{StringTable.UnexpectedReportCodePrefix()}{LevelReportCode.ToString(StringTable.HexByteFormat())}{StringTable.ReportCodeSeparator()}{StatusReportId.ToString(StringTable.HexByteFormat())}{StringTable.ActualValueSeparator()}{report[1].ToString(StringTable.HexByteFormat())}";
            return false;
        }

        /// <summary>
        /// 取排序后的中间值。
        /// </summary>
        public static byte GetMedian(
            IReadOnlyCollection<byte> rawBatteryObservations)
        {
            // An empty collection is rejected here rather than failing on an index into an empty
            // array.
            if (rawBatteryObservations.Count == 0)
            {
                throw new ArgumentException(StringTable.EmptySamplesMessage(), nameof(rawBatteryObservations));
            }

            byte[] ordered = rawBatteryObservations.OrderBy(value => value).ToArray();
            // For an even count this picks the upper middle value: sorted {10, 20, 30, 40} gives
            // index 2, so 30.
            return ordered[ordered.Length / 2];
        }

        /// <summary>
        /// 取最近 5 个样本的中间值、最小值和最大值；跳变不超过 4 时视为稳定。
        /// </summary>
        public static bool TryGetLevelSummary(
            IReadOnlyList<byte> rollingSamples,
            out byte selected,
            out byte min,
            out byte max)
        {
            selected = 0;
            min = 0;
            max = 0;
            // With fewer than RetryCount (5) samples it returns false and leaves all outputs at 0.
            if (rollingSamples.Count < RetryCount)
            {
                return false;
            }

            // Only the last five samples count, so older readings drop out as new ones are
            // appended.
            byte[] window = rollingSamples.Skip(rollingSamples.Count - RetryCount).ToArray();
            Array.Sort(window);
            min = window[0];
            max = window[window.Length - 1];
            selected = window[window.Length / 2];
            // Outputs are set even when this returns false. For example, {50, 52, 51, 55, 53}
            // sorts to {50, 51, 52, 53, 55}, giving selected 52, min 50 and max 55; the spread of
            // 5 exceeds ReadAttempts (4), so it returns false.
            return max - min <= ReadAttempts;
        }

        /// <summary>
        /// BitConverter produces uppercase hex joined by dashes; swapping them for spaces gives
        /// text like 07 08 80.
        /// </summary>
        private static string FormatReport(ReadOnlySpan<byte> report)
            => BitConverter.ToString(report.ToArray()).Replace('-', ' ');
    }

    /// <summary>
    /// Kind tells which field is meaningful: Percent for level reports, IsCharging for status
    /// reports.
    /// </summary>
    internal readonly record struct BatteryStatus2(BatteryKind Kind, byte RawValue, int Percent, bool IsCharging)
    {
        public static BatteryStatus2 ForPercent(byte rawValue, int percent)
            => new(BatteryKind.Percent, rawValue, percent, false);

        public static BatteryStatus2 ForCharging(byte rawValue, bool isCharging)
            => new(BatteryKind.Level, rawValue, 0, isCharging);
    }
}
namespace App.Aula.HidTransport
{
    /// <summary>
    /// Each CreateBatteryProvider call returns a new provider instance, and IsEnabled starts as
    /// true.
    /// </summary>
    public sealed class HeadsetPlugin : PluginBase
    {
        /// <summary>
        /// As an explicit interface implementation, Metadata is reachable only through a PluginBase
        /// reference, and it returns the shared static manifest.
        /// </summary>
        PluginManifest PluginBase.Metadata => PluginInfo;

        public IBatteryProvider CreateBatteryProvider()
        {
            return new BloodyBatteryProvider();
        }
        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Built once for the type. SupportedDevices uses the same device name text that
        /// GetDeviceName returns for the headset product ID.
        /// </summary>
        public static readonly PluginManifest PluginInfo = new PluginManifest
        {
            Id = StringTable.PluginId(),
            BrandName = StringTable.PluginBrandName(),
            Version = new Version(1, 0, 0),
            Is24GPlugin = true,
            RequiresAuthorization = false,
            Description = StringTable.PluginDescription(),
            DescriptionEn = StringTable.PluginDescriptionEn(),
            SupportedDevices = new string[] { StringTable.DeviceNameText() },
            Author = StringTable.PluginAuthor()
        };
    }
}
