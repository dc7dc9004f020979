/*
 * Finds Audeze USB HID devices, groups their HID interfaces under one stable key per device, and
 * reads a battery percentage by writing one request and polling for a response that parses. Both
 * public entry points run DiscoverAndRead, which holds a one-permit semaphore so scans never
 * overlap and the path cache is used by one scan at a time. A key seen for the first time is
 * registered with level -1. A successful probe upserts it again with the level read and remembers
 * which interface answered. Keys missing from a completed scan are dropped from the cache and
 * removed from the context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Aula;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace App.Audeze
{
    /// <summary>
    /// Provides audeze headphone device discovery and battery reading via USB HID.
    /// </summary>
    public sealed class AudezeBatteryProvider : IBatteryProvider
    {
        /// <summary>
        /// This is the time budget for one interface after the request is written: about 3000 / 60
        /// = 50 polls at most, and fewer if reads block.
        /// </summary>
        private const long ProbeTimeoutMs = 3000L;
        private const long PollIntervalMs = 60L;

        /// <summary>
        /// Maps a stable device key, compared case-insensitively, to its cache entry. Having an
        /// entry means the key is already registered with the context, so registration happens only
        /// on first sight.
        /// </summary>
        private readonly Dictionary<string, DevicePathCacheEntry> _preferredPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The single permit serializes DiscoverAndRead across both entry points, which protects
        /// the unsynchronized dictionary above.
        /// </summary>
        private readonly SemaphoreSlim _discoveryLock = new(1, 1);

        /// <summary>
        /// Provider identifier used in diagnostic logs.
        /// </summary>
        public string Name => StringTable.CMI();

        /// <summary>
        /// Discovers Audeze USB devices, probes battery capability, and raises provider updates.
        /// </summary>
        public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            // A null round id means every device is probed without first trying a direct level
            // update.
            return DiscoverAndRead(context, null, cancellationToken);
        }

        /// <summary>
        /// Discovers Audeze USB devices and passes the given value on to the context for each device.
        /// </summary>
        public Task ReportValueAsync(IBatteryProviderContext context, int roundId, CancellationToken cancellationToken)
        {
            // A round id is first offered to the context for each device, and a device is probed
            // only when the context rejects it.
            return DiscoverAndRead(context, roundId, cancellationToken);
        }

        private async Task DiscoverAndRead(IBatteryProviderContext context, int? roundId, CancellationToken cancellationToken)
        {
            // The wait happens before the try, so Release in the finally runs only after the
            // permit was actually acquired, including when the wait itself is cancelled.
            await _discoveryLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                try
                {
                    // The GUID map is built first so ResolveDeviceKey can give every interface of
                    // one physical device the same key.
                    var guidsByPath = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

                    // The blocking HID enumeration and reads run on a pool thread, and the token
                    // is also passed to Task.Run.
                    await Task.Run(async () =>
                    {
                        // Grouping collapses several HID interfaces into one entry per device key.
                        // ToDictionary materializes the groups so the stale-key pass at the end
                        // can test membership.
                        var deviceGroups = DeviceList.Local.GetHidDevices()
                            .Where(static device => U.A(device.VendorID, device.ProductID))
                            .Where(DeviceScanner.IsUsbDevice)
                            .GroupBy(
                                device => DeviceScanner.CombineKey(StringTable.UF(), DeviceScanner.ResolveDeviceKey(device, guidsByPath)),
                                StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(
                                static group => group.Key,
                                static group => group.ToList(),
                                StringComparer.OrdinalIgnoreCase);

                        foreach (var groupEntry in deviceGroups)
                        {
                            var stableDeviceKey = groupEntry.Key;
                            var hidDevices = groupEntry.Value;

                            cancellationToken.ThrowIfCancellationRequested();
                            PauseGate.ThrowIfDisallowed();
                            // A new key is registered at once with -1 as a placeholder level,
                            // before any probe succeeds.
                            if (!_preferredPaths.TryGetValue(stableDeviceKey, out var preferredPathState))
                            {
                                preferredPathState = new DevicePathCacheEntry();
                                _preferredPaths.Add(stableDeviceKey, preferredPathState);

                                // Register the device with the app layer
                                context.UpsertDevice(
                                    StringTable.Uf(),
                                    stableDeviceKey,
                                    -1,
                                    StringTable.Qz(),
                                    DeviceSource.Audeze,
                                    false,
                                    false,
                                    false,
                                    false,
                                    false,
                                    null);
                            }

                            // With a round id, the context is updated directly. If it accepts
                            // the update, the HID probe is skipped for this device; otherwise the
                            // value is passed on as a battery notification and the probe still
                            // runs.
                            if (roundId.HasValue)
                            {
                                if (context.TryUpdateLevel(stableDeviceKey, roundId.Value))
                                {
                                    // The key stays in deviceGroups, so a device skipped here is
                                    // not treated as stale below.
                                    continue;
                                }

                                context.NotifyBatteryLevel(stableDeviceKey, roundId.Value);
                            }

                            using (await DeviceLocks.AcquireAsync(stableDeviceKey, cancellationToken).ConfigureAwait(false))
                            {
                                var found = false;
                                // The remembered path sorts first, because true orders before
                                // false in a descending sort, and the rest follow by path. For
                                // example, with C remembered, paths A, B, C are tried as C, A, B.
                                // Before any success the remembered path is empty, so the order is
                                // purely by path.
                                var verifiedDevices = hidDevices
                                    .OrderByDescending(device => string.Equals(device.DevicePath, preferredPathState.PreferredPath, StringComparison.OrdinalIgnoreCase))
                                    .ThenBy(static device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

                                foreach (var hidDevice in verifiedDevices)
                                {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    PauseGate.ThrowIfDisallowed();

                                    // The first interface that yields a level wins, and the
                                    // remaining interfaces are not probed in this scan.
                                    if (TryReadBattery(hidDevice, cancellationToken, out var batteryPercentage))
                                    {
                                        preferredPathState.PreferredPath = hidDevice.DevicePath;
                                        preferredPathState.Verified = true;
                                        context.UpsertDevice(
                                            StringTable.Uf(),
                                            stableDeviceKey,
                                            batteryPercentage,
                                            StringTable.Qz(),
                                            DeviceSource.Audeze,
                                            false,
                                            false,
                                            false,
                                            false,
                                            false,
                                            null);
                                        found = true;
                                        break;
                                    }
                                }

                                // Only a device that has been read before gets a flagged update
                                // when no interface answers. A device that was never verified
                                // keeps its -1 placeholder without further notice. Verified is
                                // only ever set to true here.
                                if (!found && preferredPathState.Verified)
                                {
                                    BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, StringTable.Uf(), stableDeviceKey, DeviceSource.Audeze, StringTable.Qz());
                                }
                            }
                        }

                        // ToArray snapshots the stale keys so removing them does not change the
                        // dictionary while it is being enumerated. If an exception leaves the loop
                        // early, this pass does not run for that scan.
                        foreach (var stalePreferredPathKey in _preferredPaths.Keys.Where(key => !deviceGroups.ContainsKey(key)).ToArray())
                        {
                            _preferredPaths.Remove(stalePreferredPathKey);
                            context.RemoveDevice(stalePreferredPathKey);
                        }
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex) when (ex is not PauseBlockedException && cancellationToken.IsCancellationRequested)
                {
                    // Cancellation is rethrown only when the caller's own token fired. Any other
                    // OperationCanceledException falls through to the logging handler.
                    // PauseBlockedException matches neither filter and propagates.
                    throw;
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    // Other failures are logged and swallowed, so the caller sees a completed
                    // scan.
                    Logger.Info(StringTable.CZN() + ex.Message, ex, StringTable.buc(), StringTable.CMj(), 77);
                }
            }
            finally
            {
                _discoveryLock.Release();
            }
        }

        /// <summary>
        /// Opens one HID interface, writes a request and polls for responses until one parses into
        /// a percentage or the time budget runs out. Returns true only on a successful parse.
        /// </summary>
        private static bool TryReadBattery(HidDevice hidDevice, CancellationToken cancellationToken, out int batteryPercentage)
        {
            batteryPercentage = -1;
            // A null path becomes an empty string so the gate check and the log messages always
            // get text.
            var devicePath = hidDevice.DevicePath ?? string.Empty;
            // The first 8 characters of a new GUID's text tag every log line of this probe so they
            // can be correlated.
            var probeId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);
            try
            {
                var maxInputLength = hidDevice.GetMaxInputReportLength();
                var maxOutputLength = hidDevice.GetMaxOutputReportLength();
                Logger.Info(
                    $"{StringTable.CMi()}{probeId}{StringTable.CMJ()}{devicePath}{StringTable.BSX()}{maxInputLength}{StringTable.BSN()}{maxOutputLength}{StringTable.BSn()}{hidDevice.GetMaxFeatureReportLength()}",
                    StringTable.arj(),
                    StringTable.CMj(),
                    90);
                // The path and report lengths are checked before any transport is opened, so
                // interfaces that fail the check are never written to.
                if (!U.A(devicePath, maxInputLength, maxOutputLength))
                {
                    Logger.Info(StringTable.CMi() + probeId + StringTable.CMK(), StringTable.arj(), StringTable.CMj(), 93);
                    return false;
                }

                // The using block disposes the transport on every exit, including the early return
                // after a successful parse.
                using (var transport = new g(hidDevice))
                {
                    var request = U.a();
                    cancellationToken.ThrowIfCancellationRequested();
                    PauseGate.ThrowIfDisallowed();
                    Logger.Info(
                        $"{StringTable.CMi()}{probeId}{StringTable.CMk()}{request.Length}{StringTable.aFs()}{Convert.ToHexString(request)}",
                        StringTable.arj(),
                        StringTable.CMj(),
                        100);
                    // The request is written once, and all later iterations only read.
                    transport.A(request);

                    var stopwatch = Stopwatch.StartNew();
                    var readCount = 0;
                    while (stopwatch.ElapsedMilliseconds < ProbeTimeoutMs)
                    {
                        // The wait is clamped to the time left. For example, at 2970 ms elapsed it
                        // is min(60, 30) = 30 ms. A non-positive result ends polling.
                        var waitMilliseconds = (int)Math.Min(PollIntervalMs, ProbeTimeoutMs - stopwatch.ElapsedMilliseconds);
                        if (waitMilliseconds <= 0)
                        {
                            break;
                        }

                        // Waiting on the token's handle sleeps for the interval but wakes early on
                        // cancellation, which the next line turns into an exception.
                        cancellationToken.WaitHandle.WaitOne(waitMilliseconds);
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        // The time is checked again after the wait so that no read starts once the
                        // budget is spent.
                        if (stopwatch.ElapsedMilliseconds >= ProbeTimeoutMs)
                        {
                            break;
                        }

                        var response = transport.A();
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();
                        readCount++;
                        Logger.Info(
                            $"{StringTable.CMi()}{probeId}{StringTable.CML()}{readCount}{StringTable.aGa()}{response.Length}{StringTable.aFs()}{Convert.ToHexString(response)}",
                            StringTable.arj(),
                            StringTable.CMj(),
                            115);
                        // Each response that fails to parse is logged with its detail, and polling
                        // continues until a parse succeeds or time runs out.
                        if (U.A(response, out batteryPercentage, out var parseDetail))
                        {
                            Logger.Info(
                                $"{StringTable.CMi()}{probeId}{StringTable.CMl()}{batteryPercentage}{StringTable.CMM()}",
                                StringTable.arj(),
                                StringTable.CMj(),
                                118);
                            return true;
                        }

                        Logger.Info(StringTable.CMi() + probeId + StringTable.CMm() + parseDetail, StringTable.arj(), StringTable.CMj(), 121);
                    }

                    // Polling timed out, and the number of reads attempted is logged for
                    // diagnosis.
                    Logger.Warn(
                        $"{StringTable.CMi()}{probeId}{StringTable.CMN()}{readCount}{StringTable.Wt()}{devicePath}",
                        StringTable.arj(),
                        StringTable.CMj(),
                        123);
                }
            }
            catch (OperationCanceledException ex) when (ex is not PauseBlockedException && cancellationToken.IsCancellationRequested)
            {
                // As in DiscoverAndRead, only the caller's own cancellation escapes. A
                // PauseBlockedException also passes through because both filters exclude it.
                throw;
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                // Win32 failures add their native error code to the warning, and other exceptions
                // report 0.
                var nativeErrorCode = ex is Win32Exception win32Exception ? win32Exception.NativeErrorCode : 0;
                Logger.Warn(
                    $"{StringTable.CMi()}{probeId}{StringTable.CMn()}{devicePath}{StringTable.aWG()}{nativeErrorCode}{StringTable.RI()}{ex.Message}",
                    StringTable.arj(),
                    StringTable.CMj(),
                    128);
            }

            // This is reached after a timeout, a failed gate check or a logged error. The caller
            // then tries the next interface.
            return false;
        }

        /// <summary>
        /// One entry per device key records the interface path that last answered and whether any
        /// probe for the key has succeeded. Entries live only while their key keeps appearing in
        /// scans.
        /// </summary>
        private sealed class DevicePathCacheEntry
        {
            public string PreferredPath { get; set; } = string.Empty;
            public bool Verified { get; set; }
        }
    }
}
