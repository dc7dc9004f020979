/*
 * Tracks one receiver-attached device by its physical key. Each accepted sample marks the record
 * verified, registers it with the provider context, pushes a registry update and upserts the
 * battery state. A sleep report publishes a flagged update instead. The id starts as the prefixed
 * physical key and can be replaced by an id the context already resolves. Callers pass the same
 * context to every method, and Reset clears verification, the sample time and the sleep flag while
 * keeping the id and product id.
 */
namespace App.Devices;

internal sealed class DeviceRecord2
{
    private readonly string _physicalKey;
    private string _id;
    private ushort _productId;
    private bool _verified;
    private DateTimeOffset? _lastSampleUtc;
    private bool _sleepReported;

    public DeviceRecord2(string physicalKey)
    {
        _physicalKey = physicalKey;
        _id = DeviceProtocol4.BuildId(physicalKey);
    }

    public string PhysicalKey => _physicalKey;

    public string Id
    {
        get => _id;
        private set => _id = value;
    }

    public ushort ProductId
    {
        get => _productId;
        set => _productId = value;
    }

    public bool Verified
    {
        get => _verified;
        private set => _verified = value;
    }

    public DateTimeOffset? LastSampleUtc
    {
        get => _lastSampleUtc;
        private set => _lastSampleUtc = value;
    }

    public bool SleepReported
    {
        get => _sleepReported;
        private set => _sleepReported = value;
    }

    public void Reset()
    {
        Verified = false;
        LastSampleUtc = null;
        SleepReported = false;
    }

    /// <summary>
    /// Publishes the device as a candidate and passes Id as the confirmed id only once a sample has
    /// verified it.
    /// </summary>
    public void RegisterDevice(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
    {
        global::DeviceProfiles.CandidatePublisher.Publish(context, new global::BatteryProtocol.DeviceRegistration
        {
            PluginId = Localization.StringTable.GetPluginId(),
            Source = EasyBluetooth.Models.DeviceSource.Lingbao,
            PhysicalKey = PhysicalKey,
            VendorId = 2362,
            ProductId = ProductId,
            RoleKey = Localization.StringTable.GetRoleKey(),
            MatchType = global::BatteryProtocol.MatchKind.VendorProduct
        }, Verified ? Id : null, Localization.StringTable.GetDisplayName());
        // While unverified, an id the context already holds for this plugin, key and role replaces
        // the locally built id, so later updates use the same identity.
        if (!Verified && context.TryResolveDevice(Localization.StringTable.GetPluginId(), PhysicalKey, Localization.StringTable.GetRoleKey(), out var deviceId, out _))
        {
            Id = deviceId;
        }
    }

    /// <summary>
    /// Returns false and leaves all state unchanged when parsing fails. Verified is set before
    /// RegisterDevice so that the candidate is published with Id confirmed and the id lookup is
    /// skipped.
    /// </summary>
    public bool TryApplySample(EasyBluetooth.Services.Providers.IBatteryProviderContext context, ReadOnlySpan<byte> payload, ushort productId, global::BatteryProtocol.DeviceProbing probing, DateTimeOffset sampleTime)
    {
        if (!DeviceProtocol4.TryParseAdvertisement(payload, productId, probing, out var level, out var charging))
        {
            return false;
        }

        ProductId = productId;
        Verified = true;
        RegisterDevice(context);
        context.ApplyRegistry(new global::BatteryProtocol.BatteryUpdate
        {
            PluginId = Localization.StringTable.GetPluginId(),
            Source = EasyBluetooth.Models.DeviceSource.Lingbao,
            PhysicalKey = PhysicalKey,
            VendorId = 2362,
            ProductId = productId,
            RoleKey = Localization.StringTable.GetRoleKey(),
            ModelKey = Localization.StringTable.GetModelKey(),
            DisplayName = Localization.StringTable.GetDisplayName(),
            ConfirmedDeviceId = Id
        });
        // A fresh sample clears SleepReported, so a later sleep can be reported again.
        LastSampleUtc = sampleTime;
        SleepReported = false;
        context.UpsertDevice(Localization.StringTable.GetDisplayName(), Id, level, charging ? Localization.StringTable.GetChargingStatus() : Localization.StringTable.GetNormalStatus(), EasyBluetooth.Models.DeviceSource.Lingbao, false, false, false, charging, false, sampleTime);
        return true;
    }

    public void ReportSleep(EasyBluetooth.Services.Providers.IBatteryProviderContext context)
    {
        // An unverified device is reported only if the context already knows it. The resolved id
        // is not stored here, so the update goes out under the current Id.
        if (!Verified && !context.TryResolveDevice(Localization.StringTable.GetPluginId(), PhysicalKey, Localization.StringTable.GetRoleKey(), out _, out _))
        {
            return;
        }
        global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, Localization.StringTable.GetDisplayName(), Id, EasyBluetooth.Models.DeviceSource.Lingbao, Localization.StringTable.GetNormalStatus());
        SleepReported = true;
    }
}
