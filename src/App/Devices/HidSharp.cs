/*
 * Holds a fixed table of device profiles keyed by product ID, which the scanner queries.
 * LoadDevices builds the table once into the static Profiles field, with two Add overloads filling
 * in family, mode, verification and battery length. Unknown product IDs fall back to a
 * Gaming/Obsolete profile, except those in NonKeyboards, which give null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Devices;

internal sealed record DeviceProfile2(Int32 ProductId, String Name, DeviceFamily Family, DeviceMode Mode = DeviceMode.Default, Boolean VerifyHardware = false, Int32 V1BatteryLength = 2) {
    public Int32 ProductId { get; init; } = ProductId;

    public String Name { get; init; } = Name;

    public DeviceFamily Family { get; init; } = Family;

    public DeviceMode Mode { get; init; } = Mode;

    public Boolean VerifyHardware { get; init; } = VerifyHardware;

    public Int32 V1BatteryLength { get; init; } = V1BatteryLength;

    /// <summary>
    /// Product 0x2127 is also the primary ID of the G213 pair, so only that entry is treated as
    /// Is950.
    /// </summary>
    public Boolean Is950 => ProductId == 0x2127;

    /// <summary>
    /// HasSpare tests Mode for equality, so the Spare | Obsolete value built by the gaming overload
    /// compares unequal unless Obsolete is zero.
    /// </summary>
    public Boolean HasSpare => Mode == DeviceMode.Spare;

    /// <summary>
    /// GOSPY always gets both roles, while other families get Spare only when HasSpare is true.
    /// </summary>
    public String[] Roles => Family != DeviceFamily.GOSPY ? HasSpare ? ["Primary", "Spare"] : ["Primary"] : ["Primary", "Spare"];
}

internal static class DeviceProfiles2 {
    /// <summary>
    /// Distinct drops repeats from paired IDs that share one name, such as the two G435 entries.
    /// </summary>
    internal static String[] Names => Profiles.Select(static info => info.Name).Distinct().ToArray();

    /// <summary>
    /// Returns the first match in table order, or null if the ID is absent.
    /// </summary>
    internal static DeviceProfile2 FindByProductId(Int32 productId) => Profiles.FirstOrDefault(info => info.ProductId == productId);

    /// <summary>
    /// For example, a product ID found neither in the table nor in NonKeyboards yields a new
    /// Gaming/Obsolete profile named "Unknown device".
    /// </summary>
    internal static DeviceProfile2 FindOrCreateUnknown(Int32 productId) => FindByProductId(productId) ?? (NonKeyboards.Contains(productId) ? null : new DeviceProfile2(productId, "Unknown device", DeviceFamily.Gaming, DeviceMode.Obsolete));

    private static DeviceProfile2[] LoadDevices() {
        var infos = new List<DeviceProfile2>();

        Add("G600", true, [0x2047, 0x206B, 0x20B2], ref infos);
        Add("G700", true, [0x2115], ref infos);
        Add("Gaming Mouse G400s", true, [0x20AB], ref infos);
        Add("Desktop G185", true, [0x20A5, 0x2142], ref infos);
        Add("Wireless Headset", true, [0x1F46, 0x203C], ref infos);
        Add("IO2", false, [0x205C], ref infos);
        Add("Celeste", true, [0x1F47, 0x203E], ref infos);
        Add("Folio", false, [0x2069], ref infos);
        Add("M720 Triathlon", false, [0x2088], ref infos);
        Add("Solar Keyboard K750", false, [0x20A2], ref infos);
        Add("Gaming Headset G430", false, [0x209D, 0x2147], ref infos);
        // HID and GOSPY entries are built directly because the list overload always sets the
        // family to SetPoint.
        infos.Add(new DeviceProfile2(0x208A, "G435 Wireless Gaming Headset", DeviceFamily.HID, DeviceMode.Default, false));
        infos.Add(new DeviceProfile2(0x209B, "G435 Wireless Gaming Headset", DeviceFamily.HID, DeviceMode.Default, false));
        infos.Add(new DeviceProfile2(0x20BE, "Gaming Headset G733", DeviceFamily.HID, DeviceMode.Default, false));
        infos.Add(new DeviceProfile2(0x20ED, "Gaming Headset G335", DeviceFamily.GOSPY, DeviceMode.Default, false));
        Add("G PULSE", 0x218D, 0x218E, false, ref infos);
        Add("G333 Gaming Chair", 0x21A7, 0x21A9, false, ref infos);
        Add("G15 v1", 0x2125, 0x2126, false, ref infos);
        Add("G15 v2", 0x213B, 0x213D, false, ref infos);
        Add("G19s", 0x219A, 0x219B, false, ref infos);
        Add("G213/G203L/PRO5", 0x2127, 0x2128, true, ref infos);
        Add("GPRO X/Superlight", 0x213E, 0x2140, true, ref infos);

        return [.. infos];
    }

    /// <summary>
    /// Static fields initialize in textual order, so LoadDevices runs while NonKeyboards is still
    /// null and must not read it.
    /// </summary>
    internal static readonly IReadOnlyList<DeviceProfile2> Profiles = LoadDevices();

    /// <summary>
    /// FindOrCreateUnknown returns null for these IDs instead of making an unknown profile.
    /// </summary>
    private static readonly HashSet<Int32> NonKeyboards = [8264, 8300, 8467, 8364, 8358, 8517, 8361, 8515, 8011, 8283, 8010, 8009, 8298, 8329, 8348, 8355, 8356, 8350, 8521, 8351, 8522, 8352, 8520, 8489, 8513, 8582, 8583, 8601, 8604, 8618, 8508, 8511, 8466, 8018, 8012, 8249, 8430, 8008, 8250, 8386, 8287, 8367, 8368, 8302, 8303, 8470, 8468, 8365, 8366, 8359, 8360, 8516, 8518, 256, 257, 493, 105];

    private static void Add(String prefix, Boolean verify, Int32[] productIds, ref List<DeviceProfile2> infos) {
        foreach (var id in productIds) {
            // For example, 0x2047 gets battery length 0x40 and every other ID gets 2, with verify
            // copied to VerifyHardware.
            infos.Add(new DeviceProfile2(id, "Logitech " + prefix, DeviceFamily.SetPoint, DeviceMode.Default, verify, id == 0x2047 ? 0x40 : 0x02));
        }
    }

    /// <summary>
    /// Here the flag only picks the primary's mode (Spare | Obsolete or just Obsolete), and both
    /// profiles keep VerifyHardware false. The spare ID always gets Wireless mode.
    /// </summary>
    private static void Add(String prefix, Int32 primaryProductId, Int32 elwSpareProductId, Boolean verifyHardware, ref List<DeviceProfile2> infos) {
        infos.Add(new DeviceProfile2(primaryProductId, "Logitech " + prefix, DeviceFamily.Gaming, verifyHardware ? DeviceMode.Spare | DeviceMode.Obsolete : DeviceMode.Obsolete, false));
        infos.Add(new DeviceProfile2(elwSpareProductId, "Logitech " + prefix, DeviceFamily.Gaming, DeviceMode.Wireless, false));
    }
}
