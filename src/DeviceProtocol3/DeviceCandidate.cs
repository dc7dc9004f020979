/*
 * Holds per-headset state that survives across scans: the physical key and the id derived from it,
 * the HID paths that last answered, a rolling command sequence and the last externally requested
 * value. It registers the headset with the provider context first as a candidate. After a
 * successful battery read it registers it as a verified device, whose cached status can be
 * republished when a later read fails.
 */
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace DeviceProtocol3;

internal sealed class DeviceCandidate
{
    /// <summary>
    /// Only multiples of 64 are ever stored here, which keeps the low six bits clear as
    /// ReportValidator.BuildCommand requires.
    /// </summary>
    private byte _sequence;
    /// <summary>
    /// Null until first set, so IsValueEqual returns false for every value before SetLastValue is
    /// called.
    /// </summary>
    private int? _lastValue;

    public DeviceCandidate(string physicalKey)
    {
        PhysicalKey = physicalKey;
        Id = StringTable.CandidateIdPrefix() + physicalKey;
    }

    public string PhysicalKey { get; }

    public string Id { get; }

    public bool Verified { get; set; }

    public string? InputPath { get; set; }

    public string? OutputPath { get; set; }

    public byte NextSequence()
    {
        var current = _sequence;
        // Successive calls return 0, 64, 128 and 192, after which the byte wraps back to 0 in the
        // default unchecked context.
        _sequence += 64;
        return current;
    }

    public bool IsValueEqual(int value)
    {
        return _lastValue == value;
    }

    public void SetLastValue(int value)
    {
        _lastValue = value;
    }

    public void RegisterCandidate(IBatteryProviderContext context, string pluginId)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = pluginId,
            Source = DeviceSource.Logitech,
            PhysicalKey = PhysicalKey,
            VendorId = ReportValidator.VendorId,
            ProductId = ReportValidator.ProductId,
            RouteKey = StringTable.DeviceModelKey(),
            RoleKey = StringTable.DeviceRoleKey(),
            MatchType = MatchKind.VendorProduct,
            ModelKey = StringTable.DeviceModelKey(),
            CandidateDisplayName = StringTable.DeviceDisplayName(),
            CandidateDeviceId = Id
        });
    }

    public void RegisterVerified(IBatteryProviderContext context, string pluginId, int level, bool charging)
    {
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = pluginId,
            Source = DeviceSource.Logitech,
            PhysicalKey = PhysicalKey,
            VendorId = ReportValidator.VendorId,
            ProductId = ReportValidator.ProductId,
            RouteKey = StringTable.DeviceModelKey(),
            RoleKey = StringTable.DeviceRoleKey(),
            ModelKey = StringTable.DeviceModelKey(),
            DisplayName = StringTable.DeviceDisplayName(),
            ConfirmedDeviceId = Id
        });
        context.UpsertDevice(
            StringTable.DeviceDisplayName(),
            Id,
            level,
            charging ? StringTable.ChargingStatusText() : StringTable.DefaultStatusText(),
            DeviceSource.Logitech,
            false,
            false,
            false,
            charging,
            false,
            null);
        // Set only after both context calls have returned, so a throw in either call leaves the
        // candidate unverified.
        Verified = true;
    }

    public void NotifyIfVerified(IBatteryProviderContext context)
    {
        // An unverified candidate publishes nothing on a failed read, because it has no earlier
        // status to republish.
        if (Verified)
        {
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                context,
                StringTable.DeviceDisplayName(),
                Id,
                DeviceSource.Logitech,
                StringTable.CachedStatusText());
        }
    }
}
