/*
 * Finds USB controllers among the local HID devices and reads their battery level through a
 * vendor-defined HID collection. Each refresh, whether a scan or a battery round, runs under one
 * semaphore. It groups the matching HID interfaces into one controller per resolved key and keeps
 * a BatteryDevice2 for each key in a dictionary that lasts across refreshes. A group with exactly
 * one supported interface goes through DiscoveryWorkflow, which calls back into GetProductName and
 * ReadBatteryAsync; any other group is reported without a battery. Controllers whose keys were not
 * seen are removed at the end of the refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using DeviceProfiles;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;
using Protocol;

namespace HidBattery;

/// <summary>
/// Provider HID que lê a bateria de controladores expostos por uma coleção de fornecedor dedicada.
/// </summary>
public sealed class HidBatteryProvider6 : IBatteryProvider
{
    /// <summary>
    /// Lets only one refresh run at a time, so the non-thread-safe dictionary below is touched by a
    /// single refresh.
    /// </summary>
    private readonly SemaphoreSlim _controllerAttempts = new(1, 1);
    /// <summary>
    /// Ignores case to match the grouping and the active-key set; entries persist between refreshes
    /// until RemoveMissingDevices drops them.
    /// </summary>
    private readonly Dictionary<string, BatteryDevice2> _controllers = new(StringComparer.OrdinalIgnoreCase);

    public string Name => StringTable.ProviderName();

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, null, cancellationToken);

    /// <summary>
    /// A non-null round makes RefreshAsync try a cached level first, and notify the context of the
    /// round for each controller it does not skip.
    /// </summary>
    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        => RefreshAsync(context, batteryRound, cancellationToken);

    private async Task RefreshAsync(
        IBatteryProviderContext context,
        int? batteryRound,
        CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        // If the wait is cancelled it throws before the semaphore is taken, so the try that
        // releases it starts only after this line.
        await _controllerAttempts.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfCancelled(cancellationToken);
            // Model GUIDs are gathered once per refresh and used to resolve the key of every
            // device below.
            var modelGuids = await UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // HID enumeration, descriptor parsing and stream I/O run on the thread pool.
            await Task.Run(async () =>
            {
                ThrowIfCancelled(cancellationToken);
                // One physical controller can expose several HID interfaces; grouping by resolved
                // key folds them into one entry, so three interfaces sharing a key give one group
                // of three.
                var devices = DeviceList.Local.GetHidDevices()
                    .Where(device => KnownDevices.MatchesVendorProduct(device.VendorID, device.ProductID))
                    .Where(UsbCapture.DeviceScanner.IsUsbDevice)
                    .GroupBy(device => UsbCapture.DeviceScanner.ResolveDeviceKey(device, modelGuids), StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Keys seen in this refresh; controllers whose keys are not in this set are
                // removed after the loop.
                var activeKeys = devices
                    .Select(group => group.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var deviceGroup in devices)
                {
                    ThrowIfCancelled(cancellationToken);
                    if (!_controllers.TryGetValue(deviceGroup.Key, out var controller))
                    {
                        _controllers[deviceGroup.Key] = controller = new BatteryDevice2(
                            deviceGroup.Key,
                            UsbCapture.DeviceScanner.CombineKey(StringTable.DeviceKeyPrefix(), deviceGroup.Key));
                    }

                    controller.Refresh(context);
                    // In a battery round, a successful TryUpdateLevel skips discovery, and through
                    // continue it also skips the NotifyBatteryLevel call at the end of the
                    // iteration.
                    if (batteryRound.HasValue
                        && context.TryUpdateLevel(controller.Id, batteryRound.Value))
                    {
                        continue;
                    }

                    ThrowIfCancelled(cancellationToken);
                    var candidates = deviceGroup.Where(device => IsSupportedInterface(device, cancellationToken)).ToList();
                    // Zero or several supported interfaces are both treated as no readable
                    // battery: pending discovery is cleared and the controller is reported without
                    // a level.
                    if (candidates.Count != 1)
                    {
                        ThrowIfCancelled(cancellationToken);
                        controller.DiscoveryAttemptPending = false;
                        Logger.Info($"{StringTable.CachedString13676()}{deviceGroup.Key}{StringTable.GetCachedString12622()}{candidates.Count}{StringTable.GetString12693()}");
                        controller.ReportWithoutBattery(context);
                    }
                    else
                    {
                        var candidate = candidates[0];
                        // The third argument is true only for a scan; the delegates let the
                        // workflow read the product name and the battery through the single
                        // candidate interface.
                        await DiscoveryWorkflow.DiscoverAsync(
                            context,
                            controller,
                            !batteryRound.HasValue,
                            () => GetProductName(candidate, cancellationToken),
                            (model, token) => ReadBatteryAsync(candidate, deviceGroup.Key, model, token),
                            () => ThrowIfCancelled(cancellationToken),
                            key => Logger.Info(StringTable.DeviceKeyLogPrefix() + key),
                            cancellationToken).ConfigureAwait(false);
                    }

                    if (batteryRound.HasValue)
                        context.NotifyBatteryLevel(controller.Id, batteryRound.Value);
                }

                ThrowIfCancelled(cancellationToken);
                // Reached only if the loop finished; a cancellation or pause thrown earlier leaves
                // stale controllers until a later refresh.
                BatteryDevice2.RemoveMissingDevices(_controllers, activeKeys, context);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _controllerAttempts.Release();
        }
    }

    /// <summary>
    /// Checks both the token and the pause gate, so every checkpoint in this class stops work when
    /// either one asks.
    /// </summary>
    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    private static bool IsSupportedInterface(HidDevice device, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        try
        {
            var descriptor = device.GetReportDescriptor();
            var usages = descriptor.DeviceItems.SelectMany(item => item.Usages.GetAllValues()).ToArray();
            // 0xFF600061 packs usage page 0xFF60 in the high 16 bits and usage 0x61 in the low 16,
            // the same pair passed to IsVendorCollection; the interface also needs a 33-byte input
            // report and a 33-byte output report with ID 0, matching the read buffer in
            // ReadBatteryAsync.
            return usages.Contains(0xFF600061u)
                && KnownDevices.IsVendorCollection(
                    device.DevicePath,
                    0xFF60,
                    0x61,
                    descriptor.ReportsUseID,
                    device.GetMaxInputReportLength(),
                    device.GetMaxOutputReportLength())
                && descriptor.InputReports.Any(report => report.ReportID == 0 && report.Length == 33)
                && descriptor.OutputReports.Any(report => report.ReportID == 0 && report.Length == 33);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any descriptor or report-length failure other than cancellation marks the interface
            // unsupported instead of aborting the refresh.
            Logger.Info($"{StringTable.InterfaceCheckFailedPrefix()}{device.DevicePath}{StringTable.HResultLabel()}{ex.HResult.ToString(StringTable.StringAt653())}");
            return false;
        }
    }

    private static string GetProductName(HidDevice device, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);

        // Called during discovery and again before each read to confirm the model; each call logs
        // the path and the name.
        var productName = device.GetProductName();
        Logger.Info(StringTable.ProductNamePrefix() + device.DevicePath + StringTable.ProductNameSeparator() + productName);
        return productName;
    }

    private static async Task<BatteryReading3?> ReadBatteryAsync(
        HidDevice device,
        string deviceId,
        DeviceModel3 model,
        CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        // The first eight characters of a new GUID tag every log line of this attempt, so
        // interleaved reads can be told apart.
        var attemptId = Guid.NewGuid().ToString(StringTable.GuidFormat()).Substring(0, 8);
        Logger.Info($"{StringTable.AttemptLogPrefix()}{attemptId}{StringTable.ReadStartLabel()}{deviceId}{StringTable.ModelLabel()}{model.ModelKey}{StringTable.PathLabel()}{device.DevicePath}");

        try
        {
            // Serializes access per device key; the lock and the stream are disposed when the try
            // block ends, before any catch runs.
            using var pathGate = KeyedLocks.AcquireLock(deviceId, cancellationToken);
            ThrowIfCancelled(cancellationToken);
            using HidStream hidStream = device.Open();
            // Both timeouts are in milliseconds.
            hidStream.ReadTimeout = 3000;
            hidStream.WriteTimeout = 1000;

            var request = KnownDevices.CreateRandomFrame();
            var messageCount = 0;
            var status = await ReportReader.ReadReportAsync(
                request,
                async token =>
                {
                    // Reads into a 33-byte buffer and returns only the bytes actually read.
                    var data = new byte[33];
                    var bytesRead = await hidStream.ReadAsync(data, 0, data.Length, token).ConfigureAwait(false);
                    return data.AsSpan(0, bytesRead).ToArray();
                },
                payload =>
                {
                    Logger.Info($"{StringTable.AttemptLogPrefix()}{attemptId}{StringTable.WriteLengthLabel()}{payload.Length}{StringTable.PayloadLabel()}{Convert.ToHexString(payload)}");
                    hidStream.Write(payload, 0, payload.Length);
                },
                () =>
                {
                    ThrowIfCancelled(cancellationToken);
                    // Rereads the product name and throws if it now maps to a different model, so
                    // a swapped device is not read with the old model; the catch below turns that
                    // exception into null.
                    if (KnownDevices.FindByProductName(GetProductName(device, cancellationToken)) != model)
                        throw new InvalidOperationException(StringTable.ModelChangedMessage());
                    ThrowIfCancelled(cancellationToken);
                },
                (payload, matched) =>
                {
                    messageCount++;
                    // Only frames starting 00 AA E7 are logged in hex; other payloads are logged
                    // as hidden text.
                    var isProtocolFrame = payload.Length >= 3 && payload[0] == 0x00 && payload[1] == 0xAA && payload[2] == 0xE7;
                    var preview = isProtocolFrame
                        ? Convert.ToHexString(payload)
                        : StringTable.HiddenPayloadText();
                    Logger.Info($"{StringTable.AttemptLogPrefix()}{attemptId}{StringTable.ReadIndexLabel()}{messageCount}{StringTable.LengthLabel()}{payload.Length}{StringTable.DataLabel()}{preview}{StringTable.MatchedLabel()}{matched}");
                    if (matched)
                    {
                        // Logs bytes 13, 14 and 15 of a matched frame for each attempt.
                        Logger.Info($"{StringTable.AttemptLogPrefix()}{attemptId}{StringTable.BatteryByteLabel1()}{payload[13]}{StringTable.BatteryByteLabel2()}{payload[14]}{StringTable.BatteryByteLabel3()}{payload[15]}{StringTable.BatteryLogSuffix()}");
                    }
                },
                cancellationToken,
                3000).ConfigureAwait(false);

            // Null means no response, and a value without Percent means the device answered
            // without a battery level; both are logged and returned unchanged.
            if (!status.HasValue)
            {
                Logger.Info(StringTable.AttemptLogPrefix() + attemptId + StringTable.NoResponseMessage());
            }
            else if (!status.Value.Percent.HasValue)
            {
                Logger.Info(StringTable.AttemptLogPrefix() + attemptId + StringTable.NoBatteryMessage());
            }
            return status;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Open, write, read and model-change failures all end here and return null, the same
            // result as no response; cancellation still propagates.
            Logger.Info($"{StringTable.AttemptLogPrefix()}{attemptId}{StringTable.ReadFailedLabel()}{deviceId}{StringTable.HResultLabel()}{ex.HResult.ToString(StringTable.StringAt653())}{StringTable.MessageLabel()}{ex.Message}");
            return null;
        }
    }
}
