/*
 * Describes one known device with its identities, aliases and optional protocol settings, which
 * are mostly null or false by default.
 */
namespace DeviceProtocol2;

internal sealed record DeviceProfile(
    string Key,
    string DisplayName,
    DeviceFamily Family,
    ConnectionKind Kind,
    IReadOnlyList<DeviceIdentity2> Identities,
    string[] Aliases,
    string? Token = null,
    byte UsbReportId = 6,
    int? GlwType = null,
    ushort? TrueProductId = null,
    bool RequiresName = false,
    bool RequiresNameForProbe = false,
    bool NumberedHeadset65 = false,
    int? MinimumReceiverFirmware = null)
{
    /// <summary>
    /// A Dongle profile seen through a USB identity resolves to UsbDirect; any other case keeps the
    /// declared family.
    /// </summary>
    internal DeviceFamily ResolveFamily(DeviceIdentity2 identity)
        => Family == DeviceFamily.Dongle && identity.IsUsb
            ? DeviceFamily.UsbDirect
            : Family;
}
