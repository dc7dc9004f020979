/*
 * Holds the fixed list of supported models and turns a device interface path plus its hardware-ID
 * string into a DeviceRecord. TryGetModel checks the pair and finds the model. TryCreateDevice
 * builds on it to derive a lowercase stable ID and a path key.
 */
using EasyBluetooth.Services.Providers;

namespace DeviceProtocol2;

/// <summary>
/// Mision 支持型号注册表。
/// </summary>
internal static class DeviceRegistry
{
    public static readonly DeviceModel2 AlphaPro = new(
        VendorId: 0x39A5,
        ProductId: 0x3FF1,
        InterfaceNumber: 0x00,
        Slug: "mision-alpha-pro",
        DisplayName: "璧玉 Alpha Pro",
        QueryCharging: true,
        AcceptZeroPercent: true);

    /// <summary>
    /// The list is wrapped read-only, so callers of All cannot change it. AlphaPro is the only
    /// entry that has both charging queries and 0% readings enabled.
    /// </summary>
    private static readonly IReadOnlyList<DeviceModel2> KnownModels = Array.AsReadOnly(new[]
    {
        AlphaPro,
        new DeviceModel2(0x3206, 0x7015, 0x00, "mision-share", "璧玉 Share", false, false),
        new DeviceModel2(0x3A95, 0x3EE3, 0x00, "mision-share-pro", "璧玉 Share Pro", false, false),
        new DeviceModel2(0x39A5, 0x3D21, 0x01, "mision-alpha-pro-bt", "璧玉 Alpha Pro（蓝牙接收器接口）", false, false),
    });

    public static IReadOnlyList<DeviceModel2> All => KnownModels;

    /// <summary>
    /// Both strings must be non-blank, and the path must end with the fixed interface GUID.
    /// hardwareIds must split on backslashes into exactly three parts, the first being HID. The
    /// path must then start with \\?\ plus hardwareIds with each backslash turned into #, followed
    /// by a #. For example, HID\VID_39A5&amp;PID_3FF1&amp;MI_00\x expects
    /// \\?\HID#VID_39A5&amp;PID_3FF1&amp;MI_00#x#. The middle part then picks the model.
    /// </summary>
    public static bool TryGetModel(string deviceId, string hardwareIds, out DeviceModel2? model)
    {
        model = null;
        if (string.IsNullOrWhiteSpace(deviceId)
            || string.IsNullOrWhiteSpace(hardwareIds)
            || !deviceId.EndsWith("#{4d1e55b2-f16f-11cf-88cb-001111000030}", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var fields = hardwareIds.Split('\\');
        if (fields.Length != 3
            || !fields[0].Equals("HID", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(fields[2]))
        {
            return false;
        }

        var expectedDeviceId = $@"\\?\{hardwareIds.Replace('\\', '#')}#";
        if (!deviceId.StartsWith(expectedDeviceId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (var known in All)
        {
            if (fields[1].Equals(known.HardwareId, StringComparison.OrdinalIgnoreCase))
            {
                model = known;
                return true;
            }
        }

        return false;
    }

    public static bool TryCreateDevice(
        string deviceId,
        string hardwareIds,
        out DeviceRecord? candidate)
    {
        candidate = null;
        if (!TryGetModel(deviceId, hardwareIds, out var model))
        {
            return false;
        }

        // The whole ID is lowercased, so hardware IDs that differ only in case give the same
        // stable ID.
        var stableDeviceId = $"hid:vid_{model!.VendorId:X4}&pid_{model.ProductId:X4}:{hardwareIds}".ToLowerInvariant();

        candidate = new DeviceRecord(stableDeviceId, model.BuildPathKey(stableDeviceId), deviceId, hardwareIds)
        {
            Model = model,
        };
        return true;
    }
}
