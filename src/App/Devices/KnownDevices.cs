/*
 * Static table of supported product IDs under vendor 0x3434, with lookups over it. The lookups
 * find a model for a product ID, flag special-key and trackball IDs, and remap alias IDs before
 * the lookup. ResolveModel chains two alias maps through FindNonTrackball into FindModel, and
 * IsVendorPid accepts either a special-key ID or a listed model.
 */
using App.Interop;

namespace App.Devices;

internal static class KnownDevices
{
    internal const ushort VendorId = 0x3434;
    internal const string PluginIdentifier = "keychron-2.4g-plugin";

    internal static IReadOnlyList<DeviceModel2> Models { get; } = new ReadOnlyArrayWrapper<DeviceModel2>([
        new(0x0440, "Feltek\u20044/4G", true),
        new(0xD033, "MDMINI03", false),
        new(0xD035, "MDMINI05", false),
        new(0xD036, "MDMINI06", false),
        new(0xD037, "Q4P", false),
        new(0xD03B, "K3P", false),
        new(0xD03C, "K4MAX", false),
        new(0xD03D, "MDMINIPRO", false),
        new(0xD03F, "WH", false),
        new(0xD040, "NUMPADV", false),
        new(0xD041, "KEYPICK", false),
        new(0xD043, "K9", false),
        new(0xD044, "B3P", false),
        new(0xD045, "K3Q UD", false),
        new(0xD046, "B2", false),
        new(0xD048, "MDMINI06 2", false),
        new(0xD049, "NUMPADI", false),
        new(0xD04A, "K4 75%", false),
        new(0xD04C, "WH2", false),
        new(0xD04D, "B5", false),
        new(0xD04E, "WH2", false),
        new(0xD04F, "MDMINI06", false),
        new(0xD050, "K6U", false),
        new(0xD051, "NUMPADIV", false),
        new(0xD052, "Q3H", false),
        new(0xD053, "NUMPADVT", false),
        new(0xD054, "K8P", false),
        new(0xD055, "B3Pdup", false),
        new(0xD056, "K2HE", false),
        new(0xD058, "K11 Plus", false),
        new(0xD059, "MDMINI05", false),
        new(0xD060, "WH", false),
        new(0xD061, "K2", false),
        new(0xD062, "B3M DUP", false),
        new(0xD063, "K5 HE", false),
        new(0xD064, "WH", false),
        new(0xD067, "V5M", false),
        new(0xD068, "K2HE MINI", false),
        new(0xD069, "B3P", false),
        new(0xD06A, "V8PT BLACK", true),
        new(0xD06D, "Q96", false),
        new(0xD06E, "Q0P", false),
        new(0xD06F, "K14", false),
        new(0xD070, "B1TR DUAL", false),
        new(0xD073, "K3 HE", false),
        new(0xD074, "K3 HEU", false),
        new(0xD075, "K3MAX", false),
        new(0xD076, "A3PRO", false),
        new(0xD077, "V5PT BLACK", false),
        new(0xD079, "Q3E", false),
        new(0xD07A, "V5RT BLACK", false),
        new(0xD080, "K10 HE", false),
        new(0xD083, "K3 HEU", false),
        new(0xD084, "V8R", false),
        new(0xD086, "K3MAXZ", false),
        new(0xD087, "K3ZTMAX", false),
        new(0xD08A, "V5MRZHE", false),
        new(0xD08B, "V5RT BLACK", false),
        new(0xD08C, "V5PT", false),
        new(0xD091, "V8PRZHE", false),
        new(0xD092, "QMK", false),
        new(0xD094, "B0W", false),
        new(0xD09D, "K3MAXZ", false),
    ]);

    /// <summary>
    /// ToDictionary throws on a repeated key, so a duplicate Pid added to Models would fail type
    /// initialization. Repeated names are fine.
    /// </summary>
    private static readonly Dictionary<ushort, DeviceModel2> ModelsByPid = Models.ToDictionary(model => model.Pid);

    internal static DeviceModel2? FindModel(ushort pid) => ModelsByPid.GetValueOrDefault(pid);

    /// <summary>
    /// These IDs need not appear in Models. Only 0xD043 is in both.
    /// </summary>
    internal static bool IsSpecialKeyPid(ushort pid) =>
        pid is 0xD026 or 0xD027 or 0xD028 or 0xD029 or 0xD030 or 0xD031 or 0xD038 or 0xD043 or 0xD05A or 0xD05B or 0xD078;

    /// <summary>
    /// 0xD026 and 0xD029 count as trackballs without a model entry. Other IDs depend on the
    /// Trackball flag, as with 0x0440 and 0xD06A.
    /// </summary>
    internal static bool IsTrackballPid(ushort pid) =>
        pid is 0xD026 or 0xD029 || FindModel(pid) is { Trackball: true };

    /// <summary>
    /// The cast keeps the low 16 bits, so product 0x1D033 is checked as 0xD033.
    /// </summary>
    internal static bool IsVendorPid(int vendor, int product) =>
        vendor == VendorId && (IsSpecialKeyPid((ushort)product) || FindModel((ushort)product) is not null);

    internal static DeviceModel2? FindNonTrackball(ushort pid)
    {
        // Maps 0xD032 to 0xD033 and 0xD03E to 0xD036 before the lookup. Trackball models give
        // null, so 0x0440 returns null.
        var model = FindModel(pid switch
        {
            0xD032 => 0xD033,
            0xD03E => 0xD036,
            _ => pid
        });
        return model is { Trackball: false } ? model : null;
    }

    /// <summary>
    /// First alias layer. 0x0620 becomes 0xD037 and resolves to Q4P, while 0xD032 passes through
    /// here and is remapped in FindNonTrackball.
    /// </summary>
    internal static DeviceModel2? ResolveModel(ushort pid) => FindNonTrackball(pid switch
    {
        0x0620 => 0xD037,
        0x0621 => 0xD040,
        0x0622 => 0xD041,
        0x0623 => 0xD045,
        0x0624 => 0xD046,
        0x07A0 => 0xD03C,
        _ => pid
    });
}
