/*
 * Offers DPI stage, polling rate and lighting mode controls for a single USB mouse model and sends
 * the chosen option to it over HID. GetFeatureStates builds the option lists. ApplyFeatureAsync
 * parses a chosen value, while SetFeatureAsync passes no value. Both go through ExecuteAsync,
 * which maps the feature to a session kind, checks the request, takes the per-key DeviceLock,
 * picks the matching HID interfaces and runs a ProbeClient request on a worker thread. Errors
 * become failed DpiControlResult values, except cancellation, which is rethrown.
 */
using System.Globalization;
using App.Interop;
using Core;
using DeviceCatalog;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using HidSharp;
using Localization;
using Localization2;
using UsbCapture;

namespace BluetoothPlugins;

public sealed class MouseFeatureProvider : DeviceControlBase, IDeviceControlProvider
{
    public bool IsSupportedMouse(DeviceModelCatalogEntry entry)
    {
        // An entry must match the device type and the exact vendor and product ids; for any other
        // entry, GetFeatureStates returns nothing and ExecuteAsync fails as unsupported.
        return entry.DeviceType == DeviceType.Mouse && entry is { VendorId: 43174, ProductId: 13139 };
    }

    public IReadOnlyList<DeviceControlFeatureState> GetFeatureStates(DeviceModel model, DeviceModelCatalogEntry entry)
    {
        // Each DPI option's Label is current-culture text, while its Value is invariant text.
        // Polling rate offers only 125 and 250 Hz. A lighting option's Value is its index in
        // LightingNames, so the third name carries Value "2".
        return IsSupportedMouse(entry)
            ? new ReadOnlyArrayWrapper<DeviceControlFeatureState>(new[]
            {
                ControlFeature(DeviceControlFeatureId.DpiStage, StringTable.DpiStageControl(), StringTable.DpiStageControlDescription(), DeviceProtocol4.DpiOptions.ToArray().Select(value => new DeviceControlOption { Label = value.ToString(), Value = value.ToString(CultureInfo.InvariantCulture) }).ToArray()),
                ControlFeature(DeviceControlFeatureId.PollingRate, StringTable.PollingRateControl(), StringTable.PollingRateControlDescription(), new[] { 125, 250 }.Select(value => new DeviceControlOption { Label = $"{value} Hz", Value = value.ToString(CultureInfo.InvariantCulture) }).ToArray()),
                ControlFeature(DeviceControlFeatureId.LightingMode, StringTable.LightingModeControl(), StringTable.LightingModeControlDescription(), DeviceProtocol4.LightingNames.ToArray().Select((name, value) => new DeviceControlOption { Label = name, Value = value.ToString(CultureInfo.InvariantCulture) }).ToArray())
            })
            : Array.Empty<DeviceControlFeatureState>();
    }

    /// <summary>
    /// Every feature built here is reported as Supported with an option-list input. The input label
    /// repeats the feature name, and the detail text repeats the description.
    /// </summary>
    private static DeviceControlFeatureState ControlFeature(DeviceControlFeatureId featureId, string name, string description, DeviceControlOption[] options)
    {
        return new DeviceControlFeatureState
        {
            Definition = new DeviceControlFeatureDefinition
            {
                FeatureId = featureId,
                DeviceType = DeviceType.Mouse,
                Name = name,
                Description = description
            },
            Status = DeviceControlSupportStatus.Supported,
            StatusText = StringTable.StatusSupported(),
            DetailText = description,
            Input = new DeviceControlInputDefinition
            {
                Kind = DeviceControlInputKind.Option,
                Label = name,
                Options = options
            }
        };
    }

    /// <summary>
    /// Sends the command without a value. For LightingMode this always fails with ValueRequired,
    /// because that feature maps to SessionKind.Both.
    /// </summary>
    public Task<DpiControlResult> SetFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, CancellationToken ct) =>
        ExecuteAsync(model, entry, featureId, null, ct);

    public Task<DpiControlResult> ApplyFeatureAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, object? value, CancellationToken ct)
    {
        // The value is turned into invariant text and parsed as an integer, so 800 and "800" both
        // give 800. Inputs such as "abc" or "800.5" fail before any device access.
        if (!int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var optionValue))
        {
            return Task.FromResult(DpiControlResult.CreateFailure(StringTable.InvalidOptionValue()));
        }
        return ExecuteAsync(model, entry, featureId, optionValue, ct);
    }

    private async Task<DpiControlResult> ExecuteAsync(DeviceModel model, DeviceModelCatalogEntry entry, DeviceControlFeatureId featureId, int? value, CancellationToken ct)
    {
        // An unlisted feature maps to null, and the next check reports it as unsupported.
        var commandId = featureId switch
        {
            DeviceControlFeatureId.DpiStage => SessionKind.Read,
            DeviceControlFeatureId.PollingRate => SessionKind.Write,
            DeviceControlFeatureId.LightingMode => SessionKind.Both,
            _ => (SessionKind?)null
        };
        if (!IsSupportedMouse(entry) || commandId is null)
        {
            return DpiControlResult.CreateFailure(StringTable.StatusUnsupported());
        }
        // The range check runs only when a value is supplied; a read with no value skips it.
        if (value.HasValue && !DeviceProtocol4.IsValidSettingValue(commandId.Value, value.Value))
        {
            return DpiControlResult.CreateFailure(StringTable.ValueOutOfRange());
        }
        if (commandId == SessionKind.Both && value is null)
        {
            return DpiControlResult.CreateFailure(StringTable.ValueRequired());
        }
        // The parsed key is used both for the lock and for choosing which HID interfaces belong to
        // this device.
        if (!ResourceIdParser.TryParseId(model.DeviceId, out var deviceKey))
        {
            return DpiControlResult.CreateFailure(StringTable.InvalidDeviceId());
        }
        try
        {
            // The scan runs before the lock is taken, and its result is what ResolveDeviceKey
            // matches each HID device against.
            var hidByDeviceId = await DeviceScanner.ScanGuidsAsync(ct).ConfigureAwait(false);
            // The handle is disposed only after the awaited Task.Run finishes, so commands to the
            // same key never overlap.
            using var _ = await DeviceLock.AcquireLockAsync(deviceKey, ct).ConfigureAwait(false);
            // Cancellation is checked again after a possibly long wait for the lock, and once more
            // inside the worker.
            ct.ThrowIfCancellationRequested();
            return await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                // Keeps only USB interfaces with the mouse's vendor and product ids whose resolved
                // key equals deviceKey, ignoring case.
                var retainedDevices = DeviceList.Local.GetHidDevices(43174, 13139)
                    .Where(DeviceScanner.IsUsbDevice)
                    .Where(device => string.Equals(DeviceScanner.ResolveDeviceKey(device, hidByDeviceId), deviceKey, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (retainedDevices.Count == 0)
                {
                    return DpiControlResult.CreateFailure(StringTable.DeviceNotFound());
                }
                var transport = new HidTransport2(retainedDevices, deviceKey, ct);
                try
                {
                    var result = new ProbeClient(transport).RequestStatus(commandId.Value, value, ct);
                    Logger.Info($"{StringTable.LogDevicePrefix()}{deviceKey}{StringTable.LogFeatureSeparator()}{featureId}{StringTable.LogValueSeparator()}{value}{StringTable.LogResultSeparator()}{result.Value}{StringTable.StringAt615()}{result.Success}{StringTable.LogUnconfirmedSeparator()}{result.Unconfirmed}{StringTable.LogMessageSeparator()}{result.Message}");
                    return new DpiControlResult
                    {
                        Success = result.Success,
                        ConfirmedValue = result.Value,
                        IsUnconfirmed = result.Unconfirmed,
                        Message = result.Message
                    };
                }
                finally
                {
                    // The transport is disposed even when RequestStatus throws, and before the
                    // lock is released.
                    transport.Dispose();
                }
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn($"{StringTable.LogDevicePrefix()}{deviceKey}{StringTable.LogFeatureSeparator()}{featureId}{StringTable.LogErrorSeparator()}{ex}");
            return DpiControlResult.CreateFailure(StringTable.CommandFailed());
        }
    }
}
