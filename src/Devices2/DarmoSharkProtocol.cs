/*
 * Holds the fixed protocol data for DarmoShark mice: product IDs, report sizes, timings and
 * per-model query profiles. ProfilesForProduct maps a product ID to one or more DeviceProfile
 * records. BuildQuery turns a profile into the outgoing report bytes: the profile's prefix goes at
 * the start and its tail byte in the last payload slot. The two M5 Pro profiles share battery,
 * charging and model indexes and the model name map. They differ in query prefix, tail and
 * response header.
 */
using Localization;

namespace Devices2;

internal static class DarmoSharkProtocol
{
    public const int DeviceVendorId = 6421;
    public const ushort M9ProductId = 2049;
    public const ushort M2ProProductId = 1844;
    public const ushort M5ProDischargingProductId = 1829;
    public const ushort M5ProChargingProductId = 1853;
    public const int ReportPayloadLength = 64;
    /// <summary>
    /// Equals ReportPayloadLength plus the one-byte report ID slot; BuildQuery sizes its buffer
    /// with it when a report ID is prepended.
    /// </summary>
    public const int ReportBufferLength = 65;
    public const int ReportIdLength = 1;
    public const int PollIntervalMs = 250;
    public const int ResponseTimeoutMs = 3000;
    public const int RetryDelayMs = 50;
    public const int QueryLength = 64;
    public const byte ReportIdInput = 0;
    public const byte ReportIdOutput = 1;
    public const byte ReportIdNone = 0;
    public const string ReceiverName = "DarmoShark / 达摩鲨 2.4G Device";
    public const string M9DisplayName = "达摩鲨M9";
    public const string M2ProDisplayName = "Darmoshark M2 Pro";
    public const string M3ProDisplayName = "Darmoshark M3 Pro";
    public const string M5ProDisplayName = "Darmoshark M5 Pro";

    /// <summary>
    /// Shared by both M5 Pro profiles as their ResponseModelNames, keyed by the byte values 140 and
    /// 142.
    /// </summary>
    private static readonly IReadOnlyDictionary<byte, string> M5ProResponseModels = new Dictionary<byte, string>
    {
        [140] = StringTable.DarmoSharkModel140Name(),
        [142] = StringTable.DarmoSharkM5ProName(),
    };

    /// <summary>
    /// M9 passes -1 and null for the last two parameters, the same values as the record defaults,
    /// so it carries no model name lookup.
    /// </summary>
    public static DeviceProfile M9 { get; } = new(
        DarmoSharkModel.M9, StringTable.M9ProfileName(),
        [65, 0, 129, 1], 222, [65, 0, 153, 1], 11, 10, -1, null);

    public static DeviceProfile M5ProDischarging { get; } = new(
        DarmoSharkModel.M5ProDischarging, StringTable.M5ProDischargingProfileName(),
        [65, 0, 129, 1], 222, [65, 0, 142, 1], 6, 5, 2, M5ProResponseModels);

    public static DeviceProfile M5ProCharging { get; } = new(
        DarmoSharkModel.M5ProCharging, StringTable.M5ProChargingProfileName(),
        [1, 0, 129, 1], 30, [1, 0, 142, 1], 6, 5, 2, M5ProResponseModels);

    /// <summary>
    /// The with expression copies every other field from M5ProDischarging, so M2 Pro uses the same
    /// query bytes, header and indexes; only the kind, the name and a one-entry model map keyed 142
    /// change. The byte arrays are shared references, not copies.
    /// </summary>
    public static DeviceProfile M2Pro { get; } = M5ProDischarging with
    {
        Kind = DarmoSharkModel.M2Pro,
        Name = StringTable.M2ProProfileName(),
        ResponseModelNames = new Dictionary<byte, string>
        {
            [142] = StringTable.DarmoSharkM2ProName(),
        },
    };

    /// <summary>
    /// Each M5 Pro ID lists its own profile first and the other one second; unknown IDs give an
    /// empty array, never null.
    /// </summary>
    public static IReadOnlyList<DeviceProfile> ProfilesForProduct(int productId) => productId switch
    {
        M9ProductId => new[] { M9 },
        M2ProProductId => new[] { M2Pro },
        M5ProDischargingProductId => new[] { M5ProDischarging, M5ProCharging },
        M5ProChargingProductId => new[] { M5ProCharging, M5ProDischarging },
        _ => Array.Empty<DeviceProfile>(),
    };

    public static bool IsSupportedProduct(int productId)
        => productId is M9ProductId or M2ProProductId or M5ProDischargingProductId or M5ProChargingProductId;

    public static string DisplayNameForProduct(int productId) => productId switch
    {
        M9ProductId => StringTable.DarmoSharkM9Name(),
        M2ProProductId => StringTable.DarmoSharkM2ProName(),
        M5ProDischargingProductId => StringTable.DarmoSharkM5ProName(),
        M5ProChargingProductId => StringTable.DarmoSharkM5ProName(),
        _ => StringTable.DarmoSharkUnknownName(),
    };

    /// <summary>
    /// With withReportId true the buffer is 65 bytes, byte 0 holds ReportIdNone and everything
    /// shifts by one: for M9 the prefix fills bytes 1 to 4 and the tail 222 goes to byte 64 (1 + 64
    /// - 1). Without it the buffer is 64 bytes, the prefix fills 0 to 3 and the tail sits at 63.
    /// Bytes in between stay zero.
    /// </summary>
    public static byte[] BuildQuery(DeviceProfile profile, bool withReportId)
    {
        int offset = withReportId ? 1 : 0;
        var query = new byte[withReportId ? ReportBufferLength : QueryLength];
        if (withReportId)
            query[0] = ReportIdNone;
        profile.QueryPrefix.CopyTo(query.AsSpan(offset));
        query[offset + QueryLength - 1] = profile.QueryTail;
        return query;
    }

    internal readonly record struct DeviceProfile(
        DarmoSharkModel Kind,
        string Name,
        byte[] QueryPrefix,
        byte QueryTail,
        byte[] ResponseHeader,
        int BatteryIndex,
        int ChargingIndex,
        int ResponseModelIndex = -1,
        IReadOnlyDictionary<byte, string>? ResponseModelNames = null);
}
