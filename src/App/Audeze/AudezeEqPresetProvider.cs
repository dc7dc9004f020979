/*
 * Offers a single EQ preset choice for one headphone model and writes the chosen preset to the
 * headset over HID. GetFeatureStates builds the option list, using 1-based positions in
 * HeadsetCatalogProtocol.PresetNames as values. ApplyFeatureAsync parses and range-checks that
 * value, and SetFeatureAsync passes no value; both then go to ApplyPresetAsync. ApplyPresetAsync
 * holds a per-device lock from DeviceLocks and looks up the matching HID interface on a
 * thread-pool task. It runs OnboardMode.SetEqPresetAsync and maps the PresetResult onto a
 * DpiControlResult. Cancellation is rethrown, and any other exception becomes a failure result.
 */
using App.Aula;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.ViewModels;
using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace App.Audeze;

public sealed class AudezeEqPresetProvider : DeviceControlBase, IDeviceControlProvider
{
    /// <summary>
    /// True only for the headphones device type with exactly this vendor and product ID pair;
    /// GetFeatureStates and ApplyPresetAsync both gate on it.
    /// </summary>
    public bool IsSupportedMouse(DeviceModelCatalogEntry model)
    {
        return model.DeviceType == DeviceType.Headphones
            && model.VendorId == 0x3329
            && model.ProductId == 0x4B28;
    }

    public IReadOnlyList<DeviceControlFeatureState> GetFeatureStates(DeviceModel device, DeviceModelCatalogEntry model)
    {
        if (!IsSupportedMouse(model))
        {
            // An unsupported model gets an empty list rather than a state marked unsupported, so
            // it shows no feature at all.
            return [];
        }

        return
        [
            new DeviceControlFeatureState
            {
                Definition = new DeviceControlFeatureDefinition
                {
                    DeviceType = DeviceType.Headphones,
                    FeatureId = DeviceControlFeatureId.HeadsetEqPreset,
                    Name = AppSettingsViewModel.GetString("HeadsetEqSettingLabel")
                },
                Status = DeviceControlSupportStatus.Supported,
                StatusText = AppSettingsViewModel.GetString("DeviceControlSupportedStatus"),
                DetailText = AppSettingsViewModel.GetString("HeadsetEqSettingDetail"),
                Input = new DeviceControlInputDefinition
                {
                    Kind = DeviceControlInputKind.Option,
                    Label = AppSettingsViewModel.GetString("HeadsetEqSettingLabel"),
                    Options = HeadsetCatalogProtocol.PresetNames
                        .Select((name, index) => new DeviceControlOption
                        {
                            Label = name,
                            Value = (index + 1).ToString()
                        })
                        .ToArray()
                }
            }
        ];
    }

    public Task<DpiControlResult> SetFeatureAsync(
        DeviceModel device,
        DeviceModelCatalogEntry model,
        DeviceControlFeatureId featureId,
        CancellationToken cancellationToken)
    {
        // A null preset selects the parameterless SetEqPresetAsync overload, and an exception on
        // this path reports HeadsetEqSettingActionFailed.
        return ApplyPresetAsync(device, model, featureId, null, cancellationToken);
    }

    public Task<DpiControlResult> ApplyFeatureAsync(
        DeviceModel device,
        DeviceModelCatalogEntry model,
        DeviceControlFeatureId featureId,
        object? value,
        CancellationToken cancellationToken)
    {
        // A null value makes ToString yield null, so TryParse fails. "0" or "7" parses but is out
        // of range, and "3" passes. A rejected value returns a failure without taking the lock or
        // touching the device.
        if (!int.TryParse(value?.ToString(), out var lowBatteryPreset) || lowBatteryPreset is < 1 or > 6)
        {
            return Task.FromResult(DpiControlResult.CreateFailure(
                AppSettingsViewModel.GetString("HeadsetEqSettingActionFailed")));
        }

        return ApplyPresetAsync(device, model, featureId, lowBatteryPreset, cancellationToken);
    }

    private async Task<DpiControlResult> ApplyPresetAsync(
        DeviceModel device,
        DeviceModelCatalogEntry model,
        DeviceControlFeatureId featureId,
        int? lowBatteryPreset,
        CancellationToken cancellationToken)
    {
        // Both public entry points reach this, so model, source, a non-blank id and the feature id
        // are all checked here.
        if (!IsSupportedMouse(model)
            || device.Source != DeviceSource.Audeze
            || string.IsNullOrWhiteSpace(device.DeviceId)
            || featureId != DeviceControlFeatureId.HeadsetEqPreset)
        {
            return DpiControlResult.CreateFailure(AppSettingsViewModel.GetString("DeviceControlActionFailed"));
        }

        var deviceId = device.DeviceId;

        try
        {
            // Calls for the same device id wait here one at a time. The lock is held until the
            // awaited Task.Run completes, because the using scope encloses it.
            using var devicePipeline = await DeviceLocks.AcquireAsync(
                deviceId,
                cancellationToken).ConfigureAwait(false);
            // This map lets ResolveDeviceKey build keys in the same form as device.DeviceId, so
            // the comparison below can match.
            var containerByPath = await UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            return await Task.Run(async () =>
            {
                // Candidates must pass all of these checks: a protocol-supported vendor and
                // product ID, USB transport, a key equal to deviceId ignoring case, and an
                // interface marker based on path and report lengths. Sorting by path makes the
                // chosen interface the same on every call.
                var hidDevices = DeviceList.Local
                    .GetHidDevices()
                    .Where(d => HeadsetCatalogProtocol.IsSupported(d.VendorID, d.ProductID))
                    .Where(UsbCapture.DeviceScanner.IsUsbDevice)
                    .Where(d => string.Equals(
                        deviceId,
                        UsbCapture.DeviceScanner.CombineKey("", UsbCapture.DeviceScanner.ResolveDeviceKey(d, containerByPath)),
                        StringComparison.OrdinalIgnoreCase))
                    .Where(d => HeadsetCatalogProtocol.HasDeviceInterfaceMarker(d.DevicePath, d.GetMaxInputReportLength(), d.GetMaxOutputReportLength()))
                    .OrderBy(d => d.DevicePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (hidDevices.Count == 0)
                {
                    return DpiControlResult.CreateFailure(AppSettingsViewModel.GetString("DeviceControlActionFailed"));
                }

                HidSharpDevice? hid = null;
                // Candidates are tried in path order. The first one whose HidSharpDevice
                // constructor succeeds is used, and each failure is logged and skipped.
                foreach (var candidate in hidDevices)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        hid = new HidSharpDevice(candidate);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning(
                            $"Headset EQ HID対象の準備に失敗しました。DevicePath={candidate.DevicePath} ex={ex}");
                    }
                }

                if (hid is null)
                {
                    return DpiControlResult.CreateFailure(AppSettingsViewModel.GetString("DeviceControlActionFailed"));
                }

                // The opened device is disposed after the write whether it succeeds or throws.
                using (hid)
                {
                    var onboardMode = new OnboardMode(hid, 3000, 60);
                    PresetResult eqAction = lowBatteryPreset.HasValue
                        ? await onboardMode.SetEqPresetAsync(lowBatteryPreset.Value, cancellationToken).ConfigureAwait(false)
                        : await onboardMode.SetEqPresetAsync(cancellationToken).ConfigureAwait(false);
                    Logger.LogInfo(
                        $"Headset EQ反映結果。DeviceId={deviceId} LowBatteryPreset={lowBatteryPreset} ConfirmedPreset={eqAction.Preset} Unconfirmed={eqAction.Unconfirmed} Message={eqAction.Message}");

                    // The fields pass straight through. ConfirmedValue stays null when the result
                    // carries no confirmed preset.
                    return new DpiControlResult
                    {
                        Success = eqAction.Success,
                        Message = eqAction.Message,
                        ConfirmedValue = eqAction.Preset,
                        IsUnconfirmed = eqAction.Unconfirmed
                    };
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation, including while waiting for the lock, reaches the
            // caller as cancellation rather than as a failure result.
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(
                $"Headset EQ反映に失敗しました。DeviceId={deviceId} ex={ex}");
            // The message depends on the path: HeadsetLowBatteryRevertFailed when an explicit
            // preset was given, and HeadsetEqSettingActionFailed for the null-preset path.
            return DpiControlResult.CreateFailure(
                lowBatteryPreset.HasValue
                    ? AppSettingsViewModel.GetString("HeadsetLowBatteryRevertFailed")
                    : AppSettingsViewModel.GetString("HeadsetEqSettingActionFailed"));
        }
    }
}
