/*
 * Holds the constants of the battery report protocol and the helpers that build outgoing buffers
 * and parse replies. GetPayloadOrder decides which payload layouts to try for a report length.
 * BuildPayloadBuffer and CreateReportBuffer produce zero-filled buffers to send.
 * TryParseBatteryReport scans a reply at offsets 0 and 1 for a battery frame. The two layout
 * descriptors are built once in static fields and handed out by the properties.
 */
using System;
using Localization;

namespace BatteryProtocol;

/// <summary>
/// 电量报文协议：常量、报文缓冲区构造与回包解析
/// </summary>
internal static class ReportProtocol
{
    // ── USB ID ──
    public const int AltProductId = 9639;
    public const ushort ProductId = 9248;

    public const string ModelName = "ROYALAXE R108";
    public const string DeviceDisplayName = "ROYALAXE 2.4G Device";

    // ── HID 报文参数 ──
    public const int MinReportLength = 64;
    public const byte CommandPrefix = 0x00;
    public const byte BatteryCommand = 0xFB;
    public const int ProtocolVersion = 1;

    // 回包字段索引（相对载荷起点）
    public const int TypeIndex = 2;
    public const int SubcommandIndex = 3;
    public const int ChargingStateIndex = 4;
    public const int MinimumFrameLength = 5;

    // ChargingState 判别值
    public const byte ChargeStateOff = 0;
    public const byte ChargeStateOn = 1;
    public const byte ChargeModeOff = 0;
    public const byte ChargeModeOn = 1;

    // 时间参数
    public const int PollIntervalMs = 250;
    public const int WaitTimeoutMs = 3_000;
    public const int RetryDelayMs = 50;

    private static readonly PayloadDescriptor s_payloadOffset0 =
        new PayloadDescriptor(ReportKind.PayloadOffset0, StringTable.PayloadOffset0Name(), 0);

    private static readonly PayloadDescriptor s_reportId00PayloadOffset1 =
        new PayloadDescriptor(ReportKind.ReportId00PayloadOffset1, StringTable.ReportId00PayloadOffset1Name(), 1);

    public static PayloadDescriptor PayloadOffset0 => s_payloadOffset0;

    public static PayloadDescriptor ReportId00PayloadOffset1 => s_reportId00PayloadOffset1;

    public static bool IsMainProduct(int productId)
    {
        return productId == ProductId;
    }

    public static string GetDeviceName(int productId)
    {
        if (!IsMainProduct(productId))
        {
            return StringTable.FallbackDeviceName();
        }
        return StringTable.SupportedDeviceName();
    }

    /// <summary>
    /// 按报文长度与首选布局给出载荷布局的尝试顺序
    /// </summary>
    public static PayloadDescriptor[] GetPayloadOrder(int reportLength, ReportKind? preferredKind)
    {
        // Reports of 64 bytes or fewer get only the offset-0 layout, while longer ones try both;
        // e.g. length 65 with preferred ReportId00PayloadOffset1 tries offset 1 first.
        if (reportLength <= MinReportLength)
        {
            return new PayloadDescriptor[] { PayloadOffset0 };
        }

        // A null preferredKind becomes the enum's default value, so any preference other than
        // ReportId00PayloadOffset1 keeps offset 0 first.
        if (preferredKind.GetValueOrDefault() != ReportKind.ReportId00PayloadOffset1)
        {
            return new PayloadDescriptor[] { PayloadOffset0, ReportId00PayloadOffset1 };
        }

        return new PayloadDescriptor[] { ReportId00PayloadOffset1, PayloadOffset0 };
    }

    public static byte[] BuildPayloadBuffer(PayloadDescriptor descriptor, int reportLength)
    {
        // The payload offset is added so the payload still gets 64 bytes; e.g. offset 1 with
        // reportLength 0 gives 65 bytes, with the command byte at index 1 and index 0 left zero.
        int length = Math.Max(MinReportLength + descriptor.PayloadOffset, reportLength);
        byte[] buffer = new byte[length];
        buffer[descriptor.PayloadOffset] = BatteryCommand;
        return buffer;
    }

    public static byte[] CreateReportBuffer(int reportLength)
    {
        int length = Math.Max(MinReportLength, reportLength);
        byte[] buffer = new byte[length];
        buffer[0] = CommandPrefix;
        return buffer;
    }

    /// <summary>
    /// 在偏移 0 或 1 处寻找电量回包：[+1]=电量，[+2]=0，[+3]=1，[+4]=ChargingState
    /// </summary>
    public static bool TryParseBatteryReport(
        ReadOnlySpan<byte> report,
        out BatteryStatus3 result,
        out int payloadOffset,
        out string error)
    {
        result = default;
        payloadOffset = -1;
        error = string.Empty;

        foreach (int offset in new int[] { 0, 1 })
        {
            // Each offset needs its charging-state byte in range: offset 0 needs at least 5 bytes
            // and offset 1 at least 6.
            if (report.Length <= offset + ChargingStateIndex)
            {
                continue;
            }

            // A frame at this offset is recognized only by a zero type byte and a subcommand byte
            // of 1; otherwise the next offset is tried.
            if (report[offset + TypeIndex] != 0 || report[offset + SubcommandIndex] != 1)
            {
                continue;
            }

            int percent = report[offset + 1];
            // A byte can't be negative, so only values above 100 fail, and that failure returns at
            // once without trying offset 1. Example: 00 55 00 01 01 parses at offset 0 as 85
            // percent, charging.
            if (percent < 0 || percent > 100)
            {
                error = $"{StringTable.InvalidPercentMessage()}{percent}{StringTable.OffsetSuffix()}{offset}";
                return false;
            }

            byte chargingState = report[offset + ChargingStateIndex];
            if (chargingState != ChargeStateOff && chargingState != ChargeStateOn)
            {
                error = StringTable.InvalidChargingStateMessage()
                    + chargingState.ToString(StringTable.ByteFormat())
                    + StringTable.OffsetSuffix()
                    + offset;
                return false;
            }

            result = new BatteryStatus3(percent, chargingState == ChargeStateOn, chargingState);
            payloadOffset = offset;
            return true;
        }

        // Neither offset held a frame, so the error shows at most the first nine bytes as
        // space-separated hex.
        int previewLength = Math.Min(report.Length, 9);
        string preview = ToHex(report.Slice(0, previewLength));
        error = StringTable.NoBatteryReportMessage() + preview;
        return false;
    }

    private static string ToHex(ReadOnlySpan<byte> data)
    {
        return BitConverter.ToString(data.ToArray()).Replace('-', ' ');
    }
}
