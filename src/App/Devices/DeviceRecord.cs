/*
 * Holds the state for one physical receiver key and turns probe outcomes into registrations with
 * the provider context. Verify runs on every refresh. It registers a plain candidate. While the
 * record is unverified, it also tries to recover a model and device id from the context's earlier
 * resolution, matching the resolved display name against the two protocol profiles. Confirm stores
 * a successful reading, settles the model, and pushes a registry update, a candidate registration
 * and an upserted battery entry, in that order. IsVerified is only ever set to true in this class,
 * so a record that has been confirmed once stays verified.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using BatteryProtocol;
using Core;
using Localization;

namespace App.Devices;

internal sealed class DeviceRecord
{
    /// <summary>
    /// Grouping key that the provider stores this record under; it is fixed at construction.
    /// </summary>
    private readonly string _physicalKey;
    private string _deviceId;
    private DeviceProfile3 _model;
    private bool _isVerified;
    /// <summary>
    /// Device path of the channel that last produced a sample; the provider passes it back to
    /// SampleFinder.FindSample on later probes.
    /// </summary>
    private string _successfulPath;
    /// <summary>
    /// Null until a reading has been applied, and null again after ClearVerification.
    /// </summary>
    private bool? _prependId;

    public DeviceRecord(string physicalKey, string deviceId)
    {
        _physicalKey = physicalKey;
        _deviceId = deviceId;
    }

    public string PhysicalKey => _physicalKey;

    public string DeviceId
    {
        get => _deviceId;
        private set => _deviceId = value;
    }

    public DeviceProfile3 Model
    {
        get => _model;
        private set => _model = value;
    }

    public bool IsVerified
    {
        get => _isVerified;
        private set => _isVerified = value;
    }

    public string SuccessfulPath
    {
        get => _successfulPath;
        private set => _successfulPath = value;
    }

    public bool? PrependId
    {
        get => _prependId;
        private set => _prependId = value;
    }

    public void ApplyProbeResult(SampleReading reading)
    {
        IsVerified = true;
        SuccessfulPath = reading.Path;
        PrependId = reading.PrependId;
    }

    /// <summary>
    /// Drops only the remembered path and flag; IsVerified and Model keep their values.
    /// </summary>
    public void ClearVerification()
    {
        SuccessfulPath = null;
        PrependId = null;
    }

    public void Verify(IBatteryProviderContext context)
    {
        DeviceRegistration registration = new DeviceRegistration
        {
            PluginId = StringTable.LangtuPluginId(),
            Source = DeviceSource.Langtu,
            PhysicalKey = this.PhysicalKey,
            VendorId = 1452,
            ProductId = 591,
            RouteKey = StringTable.ReceiverRouteKey(),
            RoleKey = StringTable.MouseRoleKey(),
            MatchType = MatchKind.Candidate
        };
        context.RegisterDevice(registration);
        // Only unverified records consult the context's fallback; a verified record keeps the
        // Model that Confirm set.
        if (!IsVerified)
        {
            // Model is reset first, so a resolution whose name matches neither profile leaves
            // Model null and registers no second candidate.
            Model = null;
            if (context.TryResolveDevice(StringTable.LangtuPluginId(), PhysicalKey, StringTable.MouseRoleKey(), out string fallbackDeviceId, out string fallbackDisplayName) && !string.IsNullOrWhiteSpace(fallbackDeviceId))
            {
                // The secondary profile is checked first; for example, a display name equal to
                // SecondaryProfile.DeviceName selects SecondaryProfile, and any other unmatched
                // name yields null.
                DeviceProfile3 profile = ((fallbackDisplayName == LangtuProtocol.SecondaryProfile.DeviceName) ? LangtuProtocol.SecondaryProfile : ((fallbackDisplayName == LangtuProtocol.PrimaryProfile.DeviceName) ? LangtuProtocol.PrimaryProfile : null));
                if (profile is not null)
                {
                    Model = profile;
                    DeviceId = fallbackDeviceId;
                }
            }
        }

        if (Model is not null)
        {
            // The clone keeps the base registration's fields and adds this record's id and model
            // name as the candidate.
            DeviceRegistration candidate = registration.Clone();
            candidate.CandidateDeviceId = this.DeviceId;
            candidate.CandidateDisplayName = Model.DeviceName;
            context.RegisterDevice(candidate);
        }
    }

    public void Confirm(IBatteryProviderContext context, SampleReading reading, DeviceProfile3 model = null, string deviceId = null)
    {
        // The explicit argument wins, then the current Model; for example, with both null the
        // primary profile is used.
        Model = model ?? Model ?? LangtuProtocol.PrimaryProfile;
        if (deviceId != null)
        {
            DeviceId = deviceId;
        }

        // The reading is applied before the updates below, so the context sees the already-updated
        // DeviceId and Model.
        this.ApplyProbeResult(reading);
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.LangtuPluginId(),
            Source = DeviceSource.Langtu,
            PhysicalKey = this.PhysicalKey,
            VendorId = 1452,
            ProductId = 591,
            RouteKey = StringTable.ReceiverRouteKey(),
            RoleKey = StringTable.MouseRoleKey(),
            ModelKey = Model.ModelKey,
            DisplayName = Model.DeviceName,
            ConfirmedDeviceId = DeviceId
        });
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = StringTable.LangtuPluginId(),
            Source = DeviceSource.Langtu,
            PhysicalKey = this.PhysicalKey,
            VendorId = 1452,
            ProductId = 591,
            RouteKey = StringTable.ReceiverRouteKey(),
            RoleKey = StringTable.MouseRoleKey(),
            MatchType = MatchKind.Candidate,
            CandidateDeviceId = this.DeviceId,
            CandidateDisplayName = Model.DeviceName
        });
        // The battery entry is keyed by the confirmed DeviceId and carries the percent from this
        // reading.
        context.UpsertDevice(Model.DeviceName, DeviceId, reading.Percent, StringTable.BatteryStatusText(), DeviceSource.Langtu, false, false, false, false, false, null);
    }

    public void ReportUnverified(IBatteryProviderContext context)
    {
        this.ClearVerification();
        // Because ClearVerification leaves IsVerified untouched, this publishes a flagged update
        // only for a record that was confirmed earlier.
        if (IsVerified)
        {
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, Model?.DeviceName ?? StringTable.UnknownDeviceName(), DeviceId, DeviceSource.Langtu, StringTable.BatteryStatusText());
        }
    }
}
