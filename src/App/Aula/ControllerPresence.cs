using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace UsbCapture;

/// <summary>
/// Vendor and product id of one transport (receiver, cable or controller) a device was seen on.
/// </summary>
internal readonly record struct TransportIdentity(ushort VendorId, ushort ProductId)
{
    /// <summary>
    /// Reads VID_xxxx and PID_xxxx out of a device path; null when either is missing.
    /// </summary>
    public static TransportIdentity? FromDevicePath(string? devicePath)
    {
        if (string.IsNullOrEmpty(devicePath)) return null;
        return TryReadHex(devicePath, "VID_", out var vid) && TryReadHex(devicePath, "PID_", out var pid)
            ? new TransportIdentity(vid, pid)
            : null;
    }

    private static bool TryReadHex(string path, string marker, out ushort value)
    {
        value = 0;
        var index = path.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index >= 0 && index + marker.Length + 4 <= path.Length
            && ushort.TryParse(path.AsSpan(index + marker.Length, 4), System.Globalization.NumberStyles.HexNumber, null, out value);
    }
}

/// <summary>
/// What the presence source saw in one scan: the transports of the game controllers present.
/// </summary>
internal sealed record ScanOptions(IReadOnlyCollection<TransportIdentity> PresentControllers)
{
    public static ScanOptions Empty { get; } = new(Array.Empty<TransportIdentity>());
}

/// <summary>
/// Lists the game controllers Windows.Gaming.Input currently sees. Off Windows, or when the API
/// fails, it reports none.
/// </summary>
internal sealed class ControllerPresence : ControllerPresenceSource
{
    public ScanOptions GetScanOptions(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var present = Windows.Gaming.Input.RawGameController.RawGameControllers
                .Select(static c => new TransportIdentity(c.HardwareVendorId, c.HardwareProductId))
                .ToArray();
            return new ScanOptions(present);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Debug("ControllerPresence: controller list unavailable: " + ex.Message);
            return ScanOptions.Empty;
        }
    }
}

/// <summary>
/// Decides whether a verified device that dropped out of a scan is kept (held) with its last level.
/// </summary>
internal static class BatteryStateEvaluator
{
    /// <summary>
    /// Holds only a verified device whose policy allows holding, while a controller is present on
    /// one of the transports the device was seen on (any controller when none were recorded).
    /// </summary>
    public static bool ShouldHold(bool isVerified, PluginDefaults defaults, ScanOptions options, IEnumerable<TransportIdentity> observed, out string reason)
    {
        if (!isVerified)
        {
            reason = "unverified";
            return false;
        }

        var known = observed.ToHashSet();
        foreach (var present in options.PresentControllers)
        {
            if (known.Count == 0 || known.Contains(present))
            {
                reason = $"controller present {present.VendorId:X4}:{present.ProductId:X4} policy={defaults}";
                return true;
            }
        }

        reason = "no controller present";
        return false;
    }
}

/// <summary>
/// Publishes a held device: its identity stays bound and its last level is shown as cached.
/// </summary>
internal static class BatteryStateStore
{
    public static void ReportHeld(IBatteryProviderContext context, string pluginId, DeviceSource source, string physicalKey, string deviceId, string displayName, int percent, PluginDefaults defaults)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = pluginId,
            Source = source,
            PhysicalKey = physicalKey,
            DisplayName = displayName,
            ConfirmedDeviceId = deviceId,
        });
        context.UpsertDevice(displayName, deviceId, percent is >= 0 and <= 100 ? percent : -1, StringTable.Qz(), source, isCached: true);
    }
}
