/*
 * Feeds classic Bluetooth devices from the injected reader into the provider context.
 * StartScanAsync lists connected devices and upserts each with level -1. ReportValueAsync asks the
 * context for the device ids in a given state, reads their levels and upserts each device with its
 * reading. Both loops apply the same skip rules and collect the kept ids in a case-insensitive
 * set, which goes to RefreshDevicesAsync only after every device is processed. Cancellation ends a
 * pass quietly, other errors are logged, and a PauseBlockedException passes out to the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;

namespace BatteryProviders;

/// <summary>
/// Battery provider for classic Bluetooth devices.
/// </summary>
public sealed class BatteryProvider : IBatteryProvider
{
    private readonly DeviceBatteryReader _bluetoothService;

    /// <summary>
    /// True when the name contains the special-device text from the string table, ignoring case;
    /// null or blank names never match, so unnamed devices are not skipped by this test.
    /// </summary>
    private static bool IsKnownBatterySpecialDevice(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        return name.IndexOf(StringTable.GetSpecialDeviceName(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Check if the device should be filtered out based on known battery issues.
    /// </summary>
    private static bool IsKnownIncorrectBatteryProvider(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // Trimming only matters for the exact-name comparison on the last line; the three
        // substring tests would match the untrimmed name the same way.
        var cleaned = name.Trim();
        return cleaned.IndexOf(StringTable.GetIncorrectBatteryNamePart1(), StringComparison.OrdinalIgnoreCase) >= 0 ||
               cleaned.IndexOf(StringTable.GetIncorrectBatteryNamePart2(), StringComparison.OrdinalIgnoreCase) >= 0 ||
               cleaned.IndexOf(StringTable.GetIncorrectBatteryNamePart3(), StringComparison.OrdinalIgnoreCase) >= 0 ||
               string.Equals(cleaned, StringTable.GetIncorrectBatteryDeviceName(), StringComparison.OrdinalIgnoreCase);
    }

    public BatteryProvider(DeviceBatteryReader bluetoothService)
    {
        _bluetoothService = bluetoothService;
    }

    public string Name => StringTable.GetProviderName();

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken ct)
    {
        // The exception filters keep PauseBlockedException out of both handlers so it reaches the
        // caller; any other cancellation is swallowed without a log, and every other error is
        // logged by its message alone.
        try
        {
            var nativeDevices = await _bluetoothService.GetConnectedDevicesAsync();
            // Case-insensitive, so ids that differ only in case count once when handed to
            // RefreshDevicesAsync.
            var nativeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var device in nativeDevices)
            {
                // Checked per device, so a cancel or pause stops midway and skips the refresh
                // below, leaving the context with only the devices upserted so far.
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                if (IsKnownBatterySpecialDevice(device.Name) ||
                    IsKnownIncorrectBatteryProvider(device.Name))
                    continue;

                // The registry is fetched from the context's services for every device; if it is
                // not registered the null-conditional yields null, ?? turns that into false, and
                // the device is kept.
                if ((context.Services.GetService(typeof(UsbCapture.DeviceRegistry)) as UsbCapture.DeviceRegistry)?.Contains(device.DeviceId) ?? false)
                    continue;

                // Falls back to the name when the id is null or empty; if both are empty the
                // device is still upserted but left out of the refresh set.
                var id = !string.IsNullOrEmpty(device.DeviceId) ? device.DeviceId : device.Name;
                if (!string.IsNullOrEmpty(id))
                    nativeIds.Add(id);

                Logger.Info(
                    StringTable.GetCachedString12564() + device.Name +
                    StringTable.GetDeviceIdLogLabel() + device.DeviceId +
                    StringTable.GetCachedString12565() + id +
                    StringTable.GetLogMessageSuffix(),
                    StringTable.GetCachedString12551(),
                    StringTable.GetCachedString12563(),
                    70);

                // Level -1 fails the >= 0 test that ReportValueAsync uses for a known level, so a
                // scan never reports a battery value.
                context.UpsertDevice(
                    device.Name,
                    device.DeviceId,
                    -1,
                    StringTable.GetDeviceTypeText(),
                    DeviceSource.Classic,
                    false,
                    false,
                    false,
                    false,
                    false,
                    null);
            }

            // Reached only when every device was handled without an exception.
            await context.RefreshDevicesAsync(nativeIds);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
        {
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(
                StringTable.GetCachedString12566() + ex.Message,
                StringTable.GetCachedString12551(),
                StringTable.GetCachedString12563(),
                82);
        }
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken ct)
    {
        try
        {
            // The value argument selects which devices the context returns; only those ids are
            // passed to the reader.
            var deviceIds = context.GetDeviceIdsByState(value);
            var nativeDevices = await _bluetoothService.ReadBatteryLevelsAsync(deviceIds);
            var nativeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var device in nativeDevices)
            {
                ct.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                if (IsKnownBatterySpecialDevice(device.Name) ||
                    IsKnownIncorrectBatteryProvider(device.Name))
                    continue;

                if ((context.Services.GetService(typeof(UsbCapture.DeviceRegistry)) as UsbCapture.DeviceRegistry)?.Contains(device.DeviceId) ?? false)
                    continue;

                var id = !string.IsNullOrEmpty(device.DeviceId) ? device.DeviceId : device.Name;
                if (!string.IsNullOrEmpty(id))
                    nativeIds.Add(id);

                context.UpsertDevice(
                    device.Name,
                    device.DeviceId,
                    device.BatteryLevel,
                    StringTable.GetDeviceTypeText(),
                    DeviceSource.Classic,
                    device.IsBatteryUnsupported,
                    false,
                    false,
                    false,
                    false,
                    null);

                // Notification goes out only for devices with a non-empty id whose reading is
                // either flagged unsupported or a level of 0 or more, and it passes the same value
                // that selected the devices.
                if (!string.IsNullOrEmpty(device.DeviceId) &&
                    (device.IsBatteryUnsupported || device.BatteryLevel >= 0))
                {
                    context.NotifyBatteryLevel(device.DeviceId, value);
                }
            }

            // As in StartScanAsync, skipped devices and devices with neither id nor name are
            // absent from this set.
            await context.RefreshDevicesAsync(nativeIds);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException)
        {
        }
        catch (Exception ex) when (ex is not PauseBlockedException)
        {
            Logger.Error(
                StringTable.GetCachedString12562() + ex.Message,
                StringTable.GetCachedString12545(),
                StringTable.GetCachedString12563(),
                129);
        }
    }
}
