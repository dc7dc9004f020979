/*
 * Implements the Glorious battery provider in two passes that share _devices and _context.
 * StartScanAsync discovers USB HID interfaces with the Glorious vendor ID and a supported PID,
 * then creates an entry per physical device. It reads each device and reports it to the context,
 * including a placeholder row for devices that do not answer. ReportValueAsync revisits only
 * entries that already exist, notifies the battery round for each, re-reads those still present
 * and republishes the result. Both passes end by dropping entries whose physical key was not found
 * in that pass's enumeration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

namespace Battery.Plugins
{
    public sealed partial class GloriousBatteryProvider : IBatteryProvider
    {
        // HID vendor ID of Glorious devices.
        private const int VendorId = 0x258A;

        /// <summary>
        /// Serves as the provider name, the log source and the prefix of each device ID built at
        /// entry creation.
        /// </summary>
        private const string SourceKey = "glorious";

        /// <summary>
        /// Keyed by physical key, case-insensitive. AdoptVerifiedDeviceId and RemoveStaleDevices
        /// remove entries from it while other loops enumerate it, which ConcurrentDictionary
        /// tolerates.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new ConcurrentDictionary<string, DeviceEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Context of the most recent pass. RemoveStaleDevices uses it to drop UI rows and does
        /// nothing while it is null.
        /// </summary>
        private IBatteryProviderContext? _context;

        public string Name
        {
            get => SourceKey;
        }

        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            // Stored before any await so RemoveStaleDevices can reach the context from inside the
            // worker.
            _context = context;
            // Enumerating HID devices can take noticeable CPU time, so keep it off the UI thread.
            Dictionary<string, Guid> guidsByKey = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await Task.Run(delegate
            {
                try
                {
                    // Only USB interfaces with the vendor ID and one of the two supported PIDs
                    // survive, so every candidate list maps to canonical PID 8245.
                    List<HidDevice> hidDevices = (from d in DeviceList.Local.GetHidDevices()
                     where d.VendorID == VendorId
                     where IsSupportedPid((ushort)d.ProductID)
                     where DeviceScanner.IsUsbDevice(d)
                     select d).ToList();
                    Dictionary<string, List<HidDevice>> candidates = GroupPhysicalCandidates(hidDevices, guidsByKey);
                    Logger.Info($"[Glorious] 枚挙完了 vid=0x{VendorId:X4} HID={hidDevices.Count} 件, 物理デバイス={candidates.Count} 件.", "Refresh", SourceKey);
                    // Snapshot of the keys seen in this enumeration, used for stale removal after
                    // the loop.
                    HashSet<string> hashSet = new HashSet<string>(candidates.Keys, StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, List<HidDevice>> item in candidates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        string key = item.Key;
                        List<HidDevice> devices = item.Value;
                        // A new entry gets an ID combining the source key and the physical key;
                        // UpdateProductIds may replace it right away.
                        DeviceEntry device = _devices.GetOrAdd(key, (string physicalKey) => new DeviceEntry(physicalKey, DeviceScanner.CombineKey(SourceKey, physicalKey)));
                        UpdateProductIds(device, devices);
                        device.DisplayName = GetDisplayName(device.CanonicalPid);
                        foreach (HidDevice candidate in devices)
                        {
                            Logger.Info($"[Glorious] 候補={device.DisplayName} pid=0x{candidate.ProductID:X4} path={candidate.DevicePath}.", "Refresh", SourceKey);
                            Logger.Info($"[Glorious] 詳細 入力={candidate.GetMaxInputReportLength()} 出力={candidate.GetMaxOutputReportLength()} 設定={candidate.GetMaxFeatureReportLength()}.", "Refresh", SourceKey);
                        }
                        BatteryReading reading;
                        // On failure, a verified entry is republished as flagged unresponsive. An
                        // unverified one gets a single placeholder row with level -1, guarded by
                        // UiReported so repeated scans do not add it again.
                        if (!TryReadBattery(devices, device, cancellationToken, out reading))
                        {
                            if (device.IsVerified)
                            {
                                Logger.Info("Glorioso: " + device.DisplayName + " は未検証です / is unverified: " + device.DeviceId, "Refresh", SourceKey);
                                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, device.DisplayName, device.DeviceId, DeviceSource.Glorious, "未応答 / unresponsive");
                                device.UiReported = true;
                            }
                            else if (!device.UiReported)
                            {
                                context.UpsertDevice(device.DisplayName, device.DeviceId, -1, "未応答 / unresponsive", DeviceSource.Glorious, false, false, false, false, false);
                                device.UiReported = true;
                            }
                        }
                        else
                        {
                            // Identification runs before the upsert, so the row uses the possibly
                            // adopted device ID and the canonical display name.
                            ApplyIdentification(key, device, reading);
                            device.UiReported = true;
                            context.UpsertDevice(device.DisplayName, device.DeviceId, reading.Percent, reading.IsCharging ? "充電中 / charging" : "放電中 / discharging", DeviceSource.Glorious, false, false, false, reading.IsCharging, false);
                            Logger.Info($"[Glorious] 検出済み={device.DisplayName} identified=0x{reading.ProductId:X4}->0x{device.CanonicalPid:X4} 残量={reading.Percent}% 充電中={reading.IsCharging}.", "Refresh", SourceKey);
                        }
                    }
                    // Skipped when an exception ends the loop early, so a partial pass removes no
                    // devices.
                    RemoveStaleDevices(hashSet);
                }
                catch (Exception exception) when (!(exception is PauseBlockedException))
                {
                    // All exceptions except PauseBlockedException, including cancellation raised
                    // in the loop, are logged and swallowed; PauseBlockedException faults the task
                    // and reaches the awaiting caller.
                    Logger.Info("[Glorioso:Glorious] 更新中の未処理例外 / Unhandled exception during refresh: " + exception.Message, exception, "Refresh", SourceKey);
                }
            }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        {
            _context = context;
            Dictionary<string, Guid> guidsByKey = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await Task.Run(delegate
            {
                try
                {
                    List<HidDevice> source = (from d in DeviceList.Local.GetHidDevices()
                     where d.VendorID == VendorId
                     where IsSupportedPid((ushort)d.ProductID)
                     where DeviceScanner.IsUsbDevice(d)
                     select d).ToList();
                    Dictionary<string, List<HidDevice>> candidates = GroupPhysicalCandidates(source, guidsByKey);
                    // Iterates existing entries only; a physical device first seen here gets no
                    // entry until the next StartScanAsync.
                    foreach (KeyValuePair<string, DeviceEntry> item in _devices)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        DeviceEntry value = item.Value;
                        // Every known entry is notified of the round before the presence check,
                        // including entries about to be removed.
                        context.NotifyBatteryLevel(value.DeviceId, batteryRound);
                        // Entries not found in this enumeration are skipped here and removed after
                        // the loop.
                        if (!candidates.TryGetValue(item.Key, out List<HidDevice>? devices))
                        {
                            continue;
                        }
                        UpdateProductIds(value, devices);
                        value.DisplayName = GetDisplayName(value.CanonicalPid);
                        BatteryReading reading;
                        // Unlike StartScanAsync, an unverified entry that fails gets no
                        // placeholder row here.
                        if (!TryReadBattery(devices, value, cancellationToken, out reading))
                        {
                            if (value.IsVerified)
                            {
                                Logger.Info("Glorioso: " + value.DisplayName + " は未検証です / is unverified: " + value.DeviceId, "ReverifyGlorious", SourceKey);
                                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, value.DisplayName, value.DeviceId, DeviceSource.Glorious, "未応答 / unresponsive");
                            }
                        }
                        else
                        {
                            ApplyIdentification(item.Key, value, reading);
                            context.UpsertDevice(value.DisplayName, value.DeviceId, reading.Percent, reading.IsCharging ? "充電中 / charging" : "放電中 / discharging", DeviceSource.Glorious, false, false, false, reading.IsCharging, false);
                        }
                    }
                    // Removes entries whose key was absent from this enumeration, which covers
                    // every entry skipped above.
                    RemoveStaleDevices(candidates.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception exception) when (!(exception is PauseBlockedException))
                {
                    Logger.Info("[Glorioso:Glorious] 更新中の未処理例外 / Unhandled exception during refresh: " + exception.Message, exception, "ReverifyGlorious", SourceKey);
                }
            }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }
}
