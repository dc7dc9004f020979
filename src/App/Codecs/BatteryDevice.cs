using System;
using System.Collections.Generic;
using System.Linq;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Codecs;

// Per-device state and routing for one connected HyperX receiver.
internal sealed class BatteryDevice
{
    // Physical key of the receiver.
    private readonly string physicalKey;
    // Current battery device id.
    private string id;
    // True once a battery reading has been reported for this device.
    private bool verified;
    // HID device path selected for polling.
    private string inputPath;
    // HID output path selected for sending requests.
    private string outputPath;
    // Last known charging state, used when a reading carries none.
    private bool lastCharging;

    public BatteryDevice(string physicalKey, string id)
    {
        this.physicalKey = physicalKey;
        this.id = id;
    }

    // Device id; replaced by the routed id once it resolves.
    public string Id
    {
        get => id;
        private set => id = value;
    }

    // Set once a battery reading has been reported.
    public bool Verified
    {
        get => verified;
        private set => verified = value;
    }

    // Chosen input path; null after a disconnect.
    public string InputPath
    {
        get => inputPath;
        set => inputPath = value;
    }

    // HID output path selected alongside the input path.
    public string OutputPath
    {
        get => outputPath;
        set => outputPath = value;
    }

    // True when a level is given but could not be applied to the current device.
    public bool LevelUpdateFailed(IBatteryProviderContext context, int? level) =>
        level is { } value && !context.TryUpdateLevel(Id, value);

    // True when the device must be queried: always on a plain scan, and with a level only when the
    // context could not apply it to the current device.
    public bool PollNeeded(IBatteryProviderContext context, int? level) =>
        level is null || LevelUpdateFailed(context, level);

    // Registers the receiver as a candidate and adopts the routed device id once one resolves.
    public void PublishDevice(IBatteryProviderContext context)
    {
        DeviceRegistration registration = new()
        {
            PluginId = StringTable.aEq(),
            Source = DeviceSource.HyperX,
            PhysicalKey = physicalKey,
            VendorId = HyperXProtocol.VendorId,
            ProductId = HyperXProtocol.ProductId,
            RouteKey = StringTable.Bbu(),
            RoleKey = StringTable.PZ(),
            MatchType = MatchKind.A,
            ModelKey = StringTable.BbV(),
            CandidateDisplayName = StringTable.td(),
            CandidateDeviceId = Verified ? Id : null
        };

        context.RegisterDevice(registration);
        // Route resolution only runs before the first reading; once verified, the id stays fixed.
        if (!Verified && context.TryResolveDevice(StringTable.aEq(), physicalKey, StringTable.PZ(), out string? route, out string? model) &&
            !string.IsNullOrWhiteSpace(route) && model == StringTable.td())
        {
            Id = route;
        }
        // Registers a second time so the candidate carries the routed id adopted above; the first
        // call sends null while unverified.
        context.RegisterDevice(registration with { CandidateDeviceId = Id });
    }

    // Reports a reading for the current device and marks it verified.
    public void ReportBattery(IBatteryProviderContext context, BatteryReading2 reading)
    {
        // A reading with unknown charging keeps the previous state, which starts as false.
        bool charging = reading.Charging ?? lastCharging;
        lastCharging = charging;

        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = StringTable.aEq(),
            Source = DeviceSource.HyperX,
            PhysicalKey = physicalKey,
            VendorId = HyperXProtocol.VendorId,
            ProductId = HyperXProtocol.ProductId,
            RouteKey = StringTable.Bbu(),
            RoleKey = StringTable.PZ(),
            ModelKey = StringTable.BbV(),
            DisplayName = StringTable.td(),
            ConfirmedDeviceId = Id
        });
        // The state string follows the resolved charging flag, so an unknown reading still reports
        // a definite state.
        context.UpsertDevice(
            StringTable.td(),
            Id,
            reading.Percent,
            charging ? StringTable.qA() : StringTable.Qz(),
            DeviceSource.HyperX,
            false,
            false,
            false,
            charging,
            false,
            null);
        // Set only after both updates, so a throw leaves the device unverified and PublishDevice
        // keeps resolving.
        Verified = true;
    }

    // Clears the chosen paths and, for a verified device, reports it as disconnected.
    public void Disconnect(IBatteryProviderContext context)
    {
        // Paths are cleared even for an unverified device so the next poll selects them again.
        InputPath = OutputPath = null;
        if (Verified)
        {
            // A level of -1 marks the disconnect; unverified devices were never reported, so
            // nothing is sent for them.
            context.UpsertDevice(StringTable.td(), Id, -1, StringTable.Qz(), DeviceSource.HyperX, false, true, false, false, false, null);
        }
    }

    // Removes devices whose keys are no longer present.
    public static void RemoveMissingDevices(Dictionary<string, BatteryDevice> devices, IReadOnlySet<string> presentKeys, IBatteryProviderContext context)
    {
        // ToList snapshots the keys, because removing from the dictionary while enumerating Keys
        // would throw.
        foreach (string key in devices.Keys.Where(candidate => !presentKeys.Contains(candidate)).ToList())
        {
            // Removes by the current Id, which may be the routed id rather than the id given at
            // construction.
            context.RemoveDevice(devices[key].Id);
            devices.Remove(key);
        }
    }
}
