namespace App.Devices;

/// <summary>
/// A receiver or wired id of the Lamzu family. Rows are 1-based indices into
/// DeviceRegistry.Entries; a Candidate profile is never probed.
/// </summary>
internal sealed record DeviceProfile(int VendorId, int ProductId, int[] Rows, bool IsUsb = false, bool Candidate = false);

/// <summary>
/// The Lamzu model table: the models, and the receiver and wired ids whose rows point at them. No
/// models are listed yet, so both lists are empty and no device matches.
/// </summary>
internal static class DeviceRegistry
{
    internal static IReadOnlyList<DeviceEntry> Entries { get; } = [];

    internal static IReadOnlyList<DeviceProfile> Profiles { get; } = [];

    internal static DeviceProfile? FindProfile(int vendorId, int productId) =>
        Profiles.FirstOrDefault(profile => profile.VendorId == vendorId && profile.ProductId == productId);

    internal static bool IsSupportedProfile(int vendorId, int productId) => FindProfile(vendorId, productId) != null;
}
