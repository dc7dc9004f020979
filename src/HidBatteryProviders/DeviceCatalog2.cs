using Core;
using EasyBluetooth.Models;

namespace HidBatteryProviders;

/// <summary>
/// The Wanling Jingji families, read from the device model catalog's vendor 0x36A7 entries: one
/// family per model name, so the product ids of one model form one unit. The catalog gives no probe
/// priority for these ids, so a family adds none.
/// </summary>
internal static class DeviceCatalog2
{
    private static readonly Lazy<Dictionary<ushort, DeviceFamily>> Families = new(() =>
        new DeviceModelCatalog().Entries
            .Where(entry => entry.VendorId == 0x36A7
                            && entry.ProductId.HasValue
                            && entry.Sources.Contains(DeviceSource.WanlingJingji))
            .GroupBy(entry => entry.ProductId!.Value)
            .ToDictionary(
                group => group.Key,
                group => new DeviceFamily(group.First().ModelName, group.First().DisplayName, 0)));

    internal static bool TryGetFamily(ushort productId, out DeviceFamily family)
    {
        return Families.Value.TryGetValue(productId, out family);
    }
}

internal readonly record struct DeviceFamily(string FamilyKey, string DisplayName, int ProbePriority);
