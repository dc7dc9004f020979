using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace Devices;

/// <summary>
/// Identity and presence record for one physical device, keyed by PhysicalKey; every Apply method
/// except ApplyNames marks it verified.
/// </summary>
internal sealed class DeviceRecord(string physicalKey, string? deviceId = null)
{
    public string PhysicalKey { get; } = physicalKey;

    public string? DeviceId { get; private set; } = deviceId;

    public bool IsVerified { get; private set; }

    public string? DisplayName { get; private set; } = StringTable.GetString2106();

    public string ModelKey { get; private set; } = StringTable.CachedText5732();

    public bool IsCharging { get; private set; }

    public string? SuccessfulPath { get; private set; }

    public bool? PrependId { get; private set; }

    private bool PreserveDeviceId { get; set; }

    /// <summary>
    /// Parsed HID sample: the record becomes the verified known model. An unverified,
    /// unpreserved identity is replaced by the given id; a preserved one is kept.
    /// </summary>
    public void ApplySample(ProbeResult sample, string physicalKeyId)
    {
        // A charging flag from a different model must not survive, because a null sample.Charging
        // below keeps the previous value.
        if (ModelKey != StringTable.CachedText5733())
        {
            IsCharging = false;
        }
        // && binds tighter than ||: the id is replaced only when missing, or when the record is
        // neither verified nor preserved.
        if (DeviceId is null || !IsVerified && !PreserveDeviceId)
        {
            DeviceId = physicalKeyId;
        }
        // From here on the id sticks; later applies never replace it.
        PreserveDeviceId = true;
        PrependId = sample.PrependId;
        DisplayName = StringTable.GetString2109();
        ModelKey = StringTable.CachedText5733();
        IsVerified = true;
        // A null (unknown) charging state keeps the previous flag rather than clearing it.
        IsCharging = sample.Charging ?? IsCharging;
        SuccessfulPath = sample.Path;
    }

    /// <summary>
    /// Offline adoption of an ID-prefixed HID path, identified by the physical-device key.
    /// Charging is never asserted from this path.
    /// </summary>
    public void ApplyPath(string path)
    {
        if (ModelKey != StringTable.CachedText5732())
        {
            IsCharging = false;
        }
        if (DeviceId is null || !IsVerified && !PreserveDeviceId)
        {
            DeviceId = StringTable.CachedText5734() + PhysicalKey;
        }
        PreserveDeviceId = true;
        DisplayName = StringTable.GetString2106();
        ModelKey = StringTable.CachedText5732();
        IsVerified = true;
        PrependId = true;
        IsCharging = false;
        SuccessfulPath = path;
    }

    /// <summary>
    /// Data read through another device profile: the record takes that profile's display
    /// name and model key; two protocols never report charging.
    /// </summary>
    public void ApplyDevice(DeviceProfile profile, BatteryReport2 report, string deviceId)
    {
        if (ModelKey != profile.ModelKey)
        {
            IsCharging = false;
        }
        if (DeviceId is null || !IsVerified && !PreserveDeviceId)
        {
            DeviceId = deviceId;
        }
        PreserveDeviceId = true;
        DisplayName = profile.DisplayName;
        ModelKey = profile.ModelKey;
        IsVerified = true;
        // These two protocols never report charging, so the flag is forced false whatever the
        // report says.
        IsCharging = profile.Protocol is ProtocolKind.LenovoOriginal or ProtocolKind.LenovoDuckyOneX
            ? false
            : (report.Charging ?? IsCharging);
        SuccessfulPath = report.Path;
        // Only LenovoF6Js reports are read without the leading 0x00 ID byte.
        PrependId = profile.Protocol != ProtocolKind.LenovoF6Js;
    }

    /// <summary>
    /// Lightweight re-verification of an already known device:
    /// never clears charging or provider state and never emits a battery change.
    /// </summary>
    public void ApplyNames(string physicalKeyId, string? displayName)
    {
        // Only fills a missing id, and marks it preserved, so a later apply keeps it even while
        // the record is unverified.
        if (DeviceId is null)
        {
            DeviceId = physicalKeyId;
            PreserveDeviceId = true;
        }
        // A verified record keeps the name its profile or sample gave it.
        if (!IsVerified && !string.IsNullOrWhiteSpace(displayName))
        {
            DisplayName = displayName;
        }
    }

    public void ClearPath()
    {
        SuccessfulPath = null;
        PrependId = null;
    }

    public void Persist(IBatteryProviderContext context)
    {
        // The cached path and framing are dropped on every persist, even when nothing is
        // published.
        ClearPath();
        if (IsVerified && !string.IsNullOrWhiteSpace(DeviceId))
        {
            Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, DisplayName, DeviceId, DeviceSource.Ganss, StringTable.CachedString1715());
        }
    }
}
