/*
 * Describes the one supported device model and maps product IDs to it. Lookup normalizes the ID
 * before comparing, so two IDs share one entry.
 */
using System;

namespace DeviceProfiles;

public sealed record DeviceModel2(
    ushort ProductId, string Name, int LedCount,
    int MinDpi, int MaxDpi, int MaxStages,
    System.Collections.Generic.IReadOnlyList<int> PollingRates);
public static class ModelCatalog {
    /// <summary>
    /// For example, 0x00DB becomes 0x00DA, and any other ID passes through unchanged.
    /// </summary>
    public static ushort NormalizeProductId(ushort productId) => productId is 0x00DA or 0x00DB ? (ushort)0x00DA : productId;

    public static DeviceModel2? FindModel(ushort productId) =>
        NormalizeProductId(productId) == SupportedModel.ProductId ? SupportedModel : null;
    public static readonly DeviceModel2 SupportedModel = new(0x00DA, "Model O-",
        LedCount: 4, MinDpi: 100, MaxDpi: 26_000, MaxStages: 6,
        PollingRates: Array.AsReadOnly(new[] { 125, 500, 1000, 2000, 4000, 8000 }));
}
