/*
 * Finds the battery-capable USB HID endpoints of devices that KunPengProtocol recognises, groups
 * them into logical devices, and probes each device's battery level. RefreshDeviceIdsAsync allows
 * one scan at a time. It resolves each endpoint's physical key from a container-GUID scan and lets
 * the registry reconcile the endpoint groups into logical devices. When a round id is given, it
 * calls TryQueryBattery for each device. TryQueryBattery opens the readable endpoints, builds send
 * and read delegates, and leaves timing and result parsing to ProbePoller. Mappings are saved
 * after reconciliation and after successful reads, and failures to save are only logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Controls;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace App.Aula {
    internal sealed class BatteryDiscovery {
        /// <summary>
        /// A single slot, so overlapping refreshes wait for each other. It is released in the
        /// finally block only once WaitAsync has succeeded.
        /// </summary>
        private readonly SemaphoreSlim systemScanLock = new(1, 1);
        /// <summary>
        /// Aliases are loaded from the settings JSON, and the callback writes the updated JSON back
        /// to the same setting.
        /// </summary>
        private readonly DeviceRegistry mappingRegistry = new(
            AppSettings.BetopKunpeng70AliasesJson,
            aliasesJson => AppSettings.BetopKunpeng70AliasesJson = aliasesJson
        );
        /// <summary>
        /// Replaced by a new array after each reconcile and never changed in place, so readers of
        /// PresentDeviceIds see one scan's complete result.
        /// </summary>
        private string[] presentDeviceIds = [];

        public IReadOnlyList<string> PresentDeviceIds => presentDeviceIds;

        /// <summary>
        /// Also checks PauseGate, so a disallowed state stops the work at every checkpoint in the
        /// same way that cancellation does.
        /// </summary>
        private static void ThrowIfCancellationRequestedSafe(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
        }

        /// <summary>
        /// Scans matching HID endpoints and probes battery levels when requested.
        /// </summary>
        public async Task RefreshDeviceIdsAsync(
            IBatteryProviderContext context,
            int? roundId,
            CancellationToken cancellationToken
        ) {
            ThrowIfCancellationRequestedSafe(cancellationToken);
            // Awaited outside the try block, so a cancelled wait does not reach the Release in
            // finally.
            await systemScanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                ThrowIfCancellationRequestedSafe(cancellationToken);
                // A map from device path to container GUID, which ResolveDeviceKey uses to give
                // sibling interfaces of one physical device the same key.
                Dictionary<string, Guid> containerByPath =
                    await global::UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

                // HID enumeration and the blocking stream I/O below run on a thread-pool thread.
                await Task.Run(() => {
                    ThrowIfCancellationRequestedSafe(cancellationToken);
                    // Endpoints with a known VID/PID that sit on USB are grouped by physical key
                    // and product id. For example, two interfaces of one device that share a PID
                    // form a single group.
                    var endpointGroups = DeviceList.Local.GetHidDevices()
                        .Where( d => KunPengProtocol.IsKnownDevice(d.VendorID, d.ProductID) )
                        .Where(global::UsbCapture.DeviceScanner.IsUsbDevice)
                        .GroupBy( d => new DeviceKey(
                            global::UsbCapture.DeviceScanner.ResolveDeviceKey(d, containerByPath),
                            (ushort)d.ProductID
                        ) )
                        .ToDictionary( g => g.Key, g => g.ToList() );

                    IReadOnlyList<BatteryDevice> logicalDevices = mappingRegistry.Reconcile(
                        [.. endpointGroups.Keys],
                        context
                    );
                    presentDeviceIds = [.. logicalDevices.Select( d => d.Id )];

                    foreach (BatteryDevice logicalDevice in logicalDevices) {
                        ThrowIfCancellationRequestedSafe(cancellationToken);
                        // Verified or historical mappings are saved before any probe, so they are
                        // kept even if the probe fails.
                        if (logicalDevice.Verified || logicalDevice.Historical) {
                            SaveMapping(logicalDevice);
                        }

                        // With no round id the scan only reconciles. A device is also skipped when
                        // the context accepts a level update for it without a new probe.
                        if (!roundId.HasValue || context.TryUpdateLevel(
                                logicalDevice.Id,
                                roundId.Value
                            )) {
                            continue;
                        }

                        // Endpoints with product id 0x512F are placed first, because ordering by
                        // descending bool puts true first. Every endpoint key must be a key of
                        // this scan's groups, since the indexer has no fallback.
                        List<HidDevice> endpoints = [.. logicalDevice.Endpoints
                            .OrderByDescending( endpoint => endpoint.ProductId == 0x512F )
                            .SelectMany( endpoint => endpointGroups[endpoint] )];
                        bool success = TryQueryBattery(
                            endpoints,
                            logicalDevice.PhysicalKey,
                            logicalDevice.Id,
                            logicalDevice.Charging,
                            cancellationToken,
                            out int percent
                        );

                        // A successful read both reports the level and saves the mapping, which
                        // keeps what the registry knows about the device up to date.
                        if (success) {
                            logicalDevice.ReportBattery(context, percent);
                            SaveMapping(logicalDevice);
                        }
                        if (!success) {
                            // Checked again before marking the device offline, so a probe that
                            // failed because of cancellation or a pause is not recorded as
                            // offline.
                            ThrowIfCancellationRequestedSafe(cancellationToken);
                            logicalDevice.ReportOffline(context);
                        }
                        // roundId always has a value here, because the continue above
                        // handles the null case.
                        context.NotifyBatteryLevel(
                            logicalDevice.Id,
                            roundId.Value
                        );
                    }
                }, cancellationToken).ConfigureAwait(false);
            } catch (Exception ex) when (ex is not OperationCanceledException ) {
                Logger.Warning($"[BATTERY_DEBUG][SCAN_EXCEPTION] HRESULT=0x{ex.HResult:X8} Message={ex.Message}");
            } finally {
                systemScanLock.Release();
            }
        }

        /// <summary>
        /// Failures to save are logged and ignored so that they do not stop the scan. Cancellation
        /// is not caught.
        /// </summary>
        private void SaveMapping(BatteryDevice device) {
            try {
                mappingRegistry.PersistMapping(device);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                Logger.Warning("[BATTERY_DEBUG][PERSIST_FAILED] " + ex.Message);
            }
        }

        internal static bool TryQueryBattery(
            List<HidDevice> endpoints,
            string deviceKey,
            string batteryDeviceId,
            bool isCharging,
            CancellationToken cancellationToken,
            out int batteryPercent) {
            // Stays -1 unless ProbePoller assigns a level through its out parameter.
            batteryPercent = -1;
            var candidates = new List<(HidDevice Device, HidStream Stream, byte[] Buffer)>();
            var queryEndpoints = new List<HidDevice>();
            // The first 8 hex characters of a new GUID tag every log line of one attempt, so the
            // lines can be matched up.
            string batteryAttemptId = Guid.NewGuid().ToString("N")[..8];

            try {
                foreach (HidDevice device in endpoints) {
                    ThrowIfCancellationRequestedSafe(cancellationToken);
                    try {
                        var reportDescriptor = device.GetReportDescriptor();
                        int maxInputReportLength = device.GetMaxInputReportLength();
                        int maxOutputReportLength = device.GetMaxOutputReportLength();
                        // A read candidate needs an input length of at least 64 bytes and an input
                        // report that is a valid protocol frame.
                        bool hasWriteNotify = maxInputReportLength >= 64
                            && reportDescriptor.InputReports.Any(
                                report => KunPengProtocol.IsValidFrame(
                                    reportDescriptor.ReportsUseID,
                                    report.ReportID,
                                    report.Length
                                )
                            );
                        // Sending requires an output length of exactly 64. An endpoint can be both
                        // a sender and a read candidate.
                        bool supportsOutputReport = maxOutputReportLength == 64
                            && reportDescriptor.OutputReports.Any(
                                report => KunPengProtocol.IsValidFrame(
                                    reportDescriptor.ReportsUseID,
                                    report.ReportID,
                                    report.Length
                                )
                            );

                        Logger.Info(
                            $"[BATTERY_DEBUG][EVAL] BatteryAttemptId={batteryAttemptId} PhysicalKey={deviceKey} Key={batteryDeviceId} VID=0x{device.VendorID:X4} PID=0x{device.ProductID:X4} DevicePath={device.DevicePath} InputReportLength={maxInputReportLength} OutputReportLength={maxOutputReportLength} FeatureReportLength={device.GetMaxFeatureReportLength()} ReportsUseID={reportDescriptor.ReportsUseID} HasWriteNotify={hasWriteNotify} SupportsOutputReport={supportsOutputReport} PreservePowerProfile={isCharging}"
                        );

                        if (supportsOutputReport) {
                            queryEndpoints.Add(device);
                        }
                        // Endpoints that have no notifying input report are never opened for
                        // reading.
                        if (!hasWriteNotify) {
                            continue;
                        }

                        ThrowIfCancellationRequestedSafe(cancellationToken);
                        // The stream opened here belongs to candidates and is disposed in the
                        // outer finally. If Open throws, only this endpoint is skipped.
                        candidates.Add((device, device.Open(), new byte[maxInputReportLength]));
                    } catch (Exception ex) when (ex is not OperationCanceledException) {
                        Logger.Warning(
                            $"[BATTERY_DEBUG][ERROR] BatteryAttemptId={batteryAttemptId} DevicePath={device.DevicePath} HRESULT=0x{ex.HResult:X8} Message={ex.Message}"
                        );
                    }
                }

                // One send action for each output endpoint. If no candidate has the same path,
                // FirstOrDefault returns a default tuple whose Stream is null, and a temporary
                // stream is opened and disposed after the write.
                Action[] queries = [.. queryEndpoints.Select<HidDevice, Action>(query => () => {
                    ThrowIfCancellationRequestedSafe(cancellationToken);
                    var existing = candidates.FirstOrDefault(
                        candidate => string.Equals(
                            candidate.Device.DevicePath,
                            query.DevicePath,
                            StringComparison.OrdinalIgnoreCase
                        )
                    );
                    HidStream? ownedStream = null;
                    try {
                        HidStream? stream = existing.Stream;
                        if (stream == null) {
                            stream = query.Open();
                            ownedStream = stream;
                        }
                        // Writes are limited to 250 ms, so a device that stalls cannot hold the
                        // probe.
                        stream.WriteTimeout = 250;
                        byte[] request = KunPengProtocol.BuildRequest();
                        ThrowIfCancellationRequestedSafe(cancellationToken);
                        Logger.Info(
                            $"[BATTERY_DEBUG][WRITE] BatteryAttemptId={batteryAttemptId} Length={request.Length} DevicePath={query.DevicePath} Payload={Convert.ToHexString(request)}"
                        );
                        stream.Write(request);
                    } finally {
                        ownedStream?.Dispose();
                    }
                })];
                // Each read takes its timeout from the poller. It returns a copy of the bytes
                // read, because the buffer is reused on the next read.
                Func<int, byte[]>[] reads = [.. candidates.Select(static Func<int, byte[]> (input) => (int timeout) => {
                    input.Stream.ReadTimeout = timeout;
                    int size = input.Stream.Read(input.Buffer, 0, input.Buffer.Length);
                    return input.Buffer.AsSpan(0, size).ToArray();
                })];

                // Provides the elapsed milliseconds that ProbePoller measures its deadline
                // against.
                var probeStopwatch = Stopwatch.StartNew();
                bool result = ProbePoller.TryPollWithDeadline(
                    queries,
                    reads,
                    () => probeStopwatch.ElapsedMilliseconds,
                    () => ThrowIfCancellationRequestedSafe(cancellationToken),
                    cancellationToken,
                    (isSend, index, exception) => {
                        // The native error code is logged for Win32 failures, otherwise the
                        // HResult. The index selects from queryEndpoints for sends and from
                        // candidates for reads, matching the order in which the delegate arrays
                        // were built.
                        var win32Exception = exception as Win32Exception;
                        Logger.Warning(
                            $"[BATTERY_DEBUG][IO_FAILED] BatteryAttemptId={batteryAttemptId} Operation={(isSend ? "send" : "read")} Endpoint={(isSend ? queryEndpoints[index].DevicePath : candidates[index].Device.DevicePath)} NativeError={win32Exception?.NativeErrorCode ?? exception.HResult} Message={exception.Message}"
                        );
                    },
                    (index, packet, percent) => {
                        // Only packets that start with 0x02 0x15 are logged in full hex; all
                        // others are logged as "ignored".
                        bool isBatteryReport = packet.Length >= 2 && packet[0] == 0x02 && packet[1] == 0x15;
                        Logger.Info(
                            $"[BATTERY_DEBUG][READ] BatteryAttemptId={batteryAttemptId} ReadEndpoint={candidates[index].Device.DevicePath} Length={packet.Length} Payload={(isBatteryReport ? Convert.ToHexString(packet) : "ignored")} ReportId={(isBatteryReport && packet.Length > 2 ? packet[2].ToString("X2") : "--")} PracePollSkips={percent} PreservePowerProfile={isCharging}"
                        );
                    },
                    out batteryPercent
                );

                if (!result) {
                    Logger.Info(
                        $"[BATTERY_DEBUG][QUERY_WINDOW_SUMMARY] BatteryAttemptId={batteryAttemptId} Result=False ElapsedMs={probeStopwatch.ElapsedMilliseconds}"
                    );
                }

                return result;
            } finally {
                // Every candidate stream is disposed whether the probe succeeds, fails or throws.
                foreach ((_, HidStream stream, _) in candidates) {
                    stream?.Dispose();
                }
            }
        }
    }
}
