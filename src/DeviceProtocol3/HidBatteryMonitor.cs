/*
 * Polls battery levels from USB HID devices that match a known profile and publishes them through
 * an `IBatteryProviderContext`. `ScanAsync` lists local HID devices, keeps the USB ones with a
 * profile, resolves a physical key for each from container GUIDs, and hands the candidates to
 * `RefreshDevicesAsync`. That method runs under a one-slot semaphore and keeps a `TrackedDevice`
 * per PID and lowercased physical key. It throttles polling by round and by clock, reads through
 * `ReadDeviceAsync`, registers claims, publishes a reading or an unavailable status, and drops
 * groups that were not enumerated. The live-id set and the alias map are replaced as whole
 * objects, so `IsConfirmed` and `GetAlias` read them without the lock. `Dispose` takes the same
 * lock, clears all state and makes later refreshes return early.
 */
using App.Devices;
using BatteryProtocol;
using Core;
using DeviceProfiles;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;

namespace DeviceProtocol3
{
    internal sealed class HidBatteryMonitor : IDisposable
    {
        /// <summary>
        /// State kept for one grouped device across scans; it is created on first sighting and
        /// removed once its group is not enumerated in a refresh.
        /// </summary>
        private sealed class TrackedDevice
        {
            internal TrackedDevice(DeviceProfile model, string physicalKey)
            {
                Model = model;
                PhysicalKey = physicalKey;
                Voltage = new BatteryReadingCache();
            }

            internal DeviceProfile Model { get; }

            internal string PhysicalKey { get; }

            /// <summary>
            /// The PID is interpolated in decimal, so ModelKey "m1", PhysicalKey "usb1" and Pid
            /// 0x1234 give "m1:usb1:4660".
            /// </summary>
            internal string FallbackId => $"{Model.ModelKey}:{PhysicalKey}:{Model.Pid}";

            /// <summary>
            /// Stays null until a read succeeds; a failed or skipped read leaves the previous value
            /// in place.
            /// </summary>
            internal string ConfirmedId { get; set; }

            /// <summary>
            /// Set at the end of every refresh pass, even a skipped one; a later pass with the same
            /// non-null round skips polling.
            /// </summary>
            internal int? LastRound { get; set; }

            /// <summary>
            /// Deadline on the `_clock` scale. It is only assigned for Bluetooth-kind models, so
            /// other kinds keep 0 and are never held back by it.
            /// </summary>
            internal long NextQuery { get; set; }

            internal BatteryReadingCache Voltage { get; }
        }

        internal sealed record DeviceCandidate(
            DeviceProfile Model,
            string PhysicalKey,
            HidDevice Hid);

        private readonly SemaphoreSlim _sync = new(1, 1);
        /// <summary>
        /// The key matches the grouping key in `RefreshDevicesAsync`, where the physical key is
        /// lowercased before lookup.
        /// </summary>
        private readonly Dictionary<(int Pid, string PhysicalKey), TrackedDevice> _candidates = [];
        private readonly Func<long> _clock;
        private readonly Devices2.HidDescriptorProbe.ReportCheck _checkReports;
        /// <summary>
        /// This set is swapped for a new instance rather than edited, so lock-free readers that use
        /// `Volatile.Read` see either the old set or the new one whole.
        /// </summary>
        private HashSet<string> _liveIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a confirmed id to the physical key that claimed it; it is rebuilt on each refresh
        /// and swapped in whole, like `_liveIds`.
        /// </summary>
        private Dictionary<string, string> _resolvedPhysicalKeys = new(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;

        public HidBatteryMonitor(
            Func<long> clock = null,
            Devices2.HidDescriptorProbe.ReportCheck checkReports = null)
        {
            // By default the clock reads milliseconds since system start, which is the unit the
            // 60000 and 900000 backoffs assume.
            _clock = clock ?? (() => Environment.TickCount64);
            // Used by `ProbeReport` to check that a report type, id and length fit the profile's
            // usages on a device path.
            _checkReports = checkReports ?? Devices2.HidDescriptorProbe.CheckReports;
        }

        internal bool IsConfirmed(string candidateId) => Volatile.Read(ref _liveIds).Contains(candidateId);

        internal string GetAlias(string candidateId) =>
            Volatile.Read(ref _resolvedPhysicalKeys).GetValueOrDefault(candidateId);

        internal async Task ScanAsync(
            IBatteryProviderContext context,
            string source,
            int? round,
            Func<string, bool> skipEnumeratedCandidateId,
            CancellationToken cancellationToken,
            Func<string, DeviceRegistration> wirelessClaim = null)
        {
            ChannelReader.CheckCancellation(cancellationToken);
            var devices = DeviceList.Local.GetHidDevices()
                .Select(hid => (Hid: hid, Model: ReportProtocol.FindDevice(hid.VendorID, hid.ProductID)))
                .Where(item => item.Model is not null && DeviceScanner.IsUsbDevice(item.Hid))
                .ToArray();
            // The container GUID scan is skipped when no device matched, so an empty list costs no
            // system query.
            var containerIds = devices.Length == 0
                ? new Dictionary<string, Guid>()
                : await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            // Each HID interface becomes a candidate; interfaces that resolve to the same physical
            // key are merged later by grouping.
            var openCandidates = devices
                .Select(item => new DeviceCandidate(
                    item.Model,
                    DeviceScanner.ResolveDeviceKey(item.Hid, containerIds),
                    item.Hid))
                .ToArray();
            await RefreshDevicesAsync(
                openCandidates,
                context,
                source,
                round,
                skipEnumeratedCandidateId,
                cancellationToken,
                wirelessClaim).ConfigureAwait(false);
        }

        internal async Task RefreshDevicesAsync(
            IReadOnlyList<DeviceCandidate> openCandidates,
            IBatteryProviderContext context,
            string source,
            int? round,
            Func<string, bool> skipEnumeratedCandidateId,
            CancellationToken cancellationToken,
            Func<string, DeviceRegistration> wirelessClaim = null)
        {
            // The lock is held across the awaited device reads, so a second refresh or `Dispose`
            // waits until the whole pass ends.
            await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // After `Dispose` the method returns without touching the context or the tracking
                // state.
                if (_disposed)
                {
                    return;
                }

                ChannelReader.CheckCancellation(cancellationToken);
                // Lowercasing the key lets interfaces whose keys differ only by case share one
                // `TrackedDevice`; the tuple has the same shape as the `_candidates` key.
                var groups = openCandidates
                    .GroupBy(candidate => (candidate.Model.Pid, candidate.PhysicalKey.ToLowerInvariant()))
                    .ToArray();
                var activeGroups = groups.Select(group => group.Key).ToHashSet();
                var resolvedPhysicalKeys = _resolvedPhysicalKeys
                    .Where(entry => skipEnumeratedCandidateId(entry.Key))
                    .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.OrdinalIgnoreCase);
                foreach (var group in groups)
                {
                    ChannelReader.CheckCancellation(cancellationToken);
                    if (!_candidates.TryGetValue(group.Key, out var candidate))
                    {
                        // The first interface in the group supplies the model and the physical key
                        // with its original casing.
                        _candidates[group.Key] = candidate = new TrackedDevice(
                            group.First().Model,
                            group.First().PhysicalKey);
                    }
                    // For example, with NextQuery set 60000 ms ahead, a refresh 30 s later skips
                    // the read. When round is null, only the clock test applies.
                    var skipPollingForEnumeratedCandidate = (round.HasValue && candidate.LastRound == round)
                        || _clock() < candidate.NextQuery;
                    BatteryInfo? result = skipPollingForEnumeratedCandidate
                        ? null
                        : await ReadDeviceAsync(
                            group.Select(item => item.Hid),
                            candidate,
                            cancellationToken).ConfigureAwait(false);

                    cancellationToken.ThrowIfCancellationRequested();
                    if (!result.HasValue)
                    {
                        ChannelReader.CheckCancellation(cancellationToken);
                    }
                    // Holds the id confirmed before this read; the later steps compare it with the
                    // fallback and new ids to decide on a rename or a removal.
                    var previousFallbackId = candidate.ConfirmedId;
                    if (result.HasValue)
                    {
                        candidate.ConfirmedId = result.Value.DeviceId ?? candidate.FallbackId;
                    }

                    var claim = CreateWirelessClaim(source, candidate);
                    var confirmedId = candidate.ConfirmedId;
                    // For this PID only: when the caller already holds a registration for the same
                    // confirmed id under another physical key, both keys become association
                    // members of both claims.
                    if (confirmedId is not null
                        && candidate.Model.Pid == 0xC0A9
                        && wirelessClaim?.Invoke(confirmedId) is { } currentClaim
                        && !string.Equals(currentClaim.PhysicalKey, candidate.PhysicalKey, StringComparison.OrdinalIgnoreCase))
                    {
                        var members = new[] { candidate.PhysicalKey, currentClaim.PhysicalKey };
                        claim = claim with { AssociationMembers = members };
                        context.RegisterDevice(currentClaim with { AssociationMembers = members });
                        // Records the alias so `GetAlias` can map the confirmed id to this
                        // device's physical key once the new map is swapped in.
                        resolvedPhysicalKeys[confirmedId] = candidate.PhysicalKey;
                    }

                    // The claim is passed through on every pass, whether the read succeeded,
                    // failed or was skipped.
                    CandidatePublisher.PublishFailure(
                        context,
                        claim,
                        null,
                        null);
                    if (result.HasValue)
                    {
                        // When the old id was only the fallback and a real device id has now been
                        // read, the existing status entry moves to the new id.
                        if (previousFallbackId == candidate.FallbackId && previousFallbackId != candidate.ConfirmedId)
                        {
                            context.UpdateDeviceStatus(previousFallbackId, candidate.ConfirmedId, DeviceSource.Logitech, candidate.Model.Name);
                        }
                        PublishBattery(context, claim, candidate, result.Value.Battery);
                        // An older id that is neither the fallback nor the new id is removed,
                        // unless the caller's predicate marks it as one the caller still lists.
                        if (previousFallbackId is not null
                            && previousFallbackId != candidate.FallbackId
                            && previousFallbackId != candidate.ConfirmedId
                            && !skipEnumeratedCandidateId(previousFallbackId))
                        {
                            context.RemoveDevice(previousFallbackId);
                        }
                        if (round.HasValue)
                        {
                            context.NotifyBatteryLevel(candidate.ConfirmedId, round.Value);
                        }
                    }
                    else if (!skipPollingForEnumeratedCandidate && previousFallbackId is not null && !skipEnumeratedCandidateId(previousFallbackId))
                    {
                        BatteryStatusPublisher.PublishBatteryUpdateFlagged(
                            context,
                            candidate.Model.Name,
                            previousFallbackId,
                            DeviceSource.Logitech,
                            "Unavailable");
                    }
                    candidate.LastRound = round;
                    if (!skipPollingForEnumeratedCandidate && candidate.Model.Kind == DeviceClass.Bluetooth)
                    {
                        // Bluetooth backoff: after a success the next read waits 60 s; after a
                        // failure it waits 15 min.
                        candidate.NextQuery = _clock() + (result.HasValue ? 60000 : 900000);
                    }
                }

                ChannelReader.CheckCancellation(cancellationToken);
                // Only groups seen in this scan that have a confirmed id count as live.
                _liveIds = _candidates
                    .Where(entry => activeGroups.Contains(entry.Key) && entry.Value.ConfirmedId is not null)
                    .Select(entry => entry.Value.ConfirmedId)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                _resolvedPhysicalKeys = resolvedPhysicalKeys;
                // A group missing from this scan is dropped. Its id is removed from the context
                // unless another live group holds it or the caller's predicate claims it.
                foreach (var key in _candidates.Keys.Where(key => !activeGroups.Contains(key)).ToArray())
                {
                    var staleId = _candidates[key].ConfirmedId;
                    if (staleId is not null && !_liveIds.Contains(staleId) && !skipEnumeratedCandidateId(staleId))
                    {
                        context.RemoveDevice(staleId);
                    }
                    _candidates.Remove(key);
                }
            }
            finally
            {
                _sync.Release();
            }
        }

        /// <summary>
        /// Probes each interface of a group, opens the usable ones and wraps them as channels for
        /// `ChannelReader.ReadFrameAsync`. The streams are disposed when that call ends, so the
        /// channel delegates are valid only during it.
        /// </summary>
        private async Task<BatteryInfo?> ReadDeviceAsync(
            IEnumerable<HidDevice> hidDevices,
            TrackedDevice tracked,
            CancellationToken cancellationToken)
        {
            var model = tracked.Model;

            void LogStatus(string message) =>
                Logger.Log($"[HID++ {model.Pid:X4} {tracked.PhysicalKey}] {message}");

            bool SupportsReport(uint usage) => ReportProtocol.MatchesUsage(model, usage);

            var streams = new List<HidStream>();
            var channels = new List<DeviceChannel>();
            try
            {
                foreach (var hid in hidDevices)
                {
                    ChannelReader.CheckCancellation(cancellationToken);
                    try
                    {
                        var devicePath = hid.DevicePath;
                        // Interfaces whose path does not fit the profile are never probed or
                        // opened.
                        if (!ReportProtocol.MatchesInterface(model, devicePath))
                        {
                            continue;
                        }

                        // Lengths from the report descriptor come first; without a descriptor both
                        // values start unknown and depend on the probes below.
                        var descriptor = Devices2.HidDescriptorProbe.GetReportDescriptor(hid);
                        int expectedLength;
                        bool inputReady;
                        if (descriptor is not null)
                        {
                            (expectedLength, inputReady) = ReportProtocol.GetReportLengths(
                                model,
                                devicePath,
                                descriptor);
                        }
                        else
                        {
                            expectedLength = 0;
                            inputReady = false;
                        }
                        // Feature-kind models read their input through feature reports, and the
                        // profile's `Feature` flag sends output as feature reports as well.
                        var inputLength = model.Kind == DeviceClass.Feature
                            ? hid.GetMaxFeatureReportLength()
                            : hid.GetMaxInputReportLength();
                        var outputLength = model.Feature
                            ? hid.GetMaxFeatureReportLength()
                            : hid.GetMaxOutputReportLength();
                        var inputType = model.Kind == DeviceClass.Feature
                            ? ReportType.Feature
                            : ReportType.Input;
                        var outputType = model.Feature
                            ? ReportType.Feature
                            : ReportType.Output;
                        // Unifying and Lightspeed accept a device report that is at least the
                        // expected length; every other kind needs an exact match.
                        var useFeatureRange = model.Kind is DeviceClass.Unifying or DeviceClass.Lightspeed;

                        // For example, under the range rule an expected length of 7 against an
                        // actual 20 passes the length test; the exact rule would reject it before
                        // `_checkReports` runs.
                        bool ProbeReport(ReportType type, byte reportId, int expected, int actual) =>
                            (useFeatureRange ? actual >= expected : actual == expected)
                            && _checkReports(devicePath, SupportsReport, new[] { (type, reportId, actual) });

                        // The output probe runs only when the descriptor did not already yield a
                        // length.
                        if (expectedLength == 0 && ProbeReport(outputType, model.OutputId, model.OutputLength, outputLength))
                        {
                            expectedLength = model.OutputLength;
                        }
                        if (!inputReady)
                        {
                            inputReady = ProbeReport(inputType, model.InputId, model.InputLength, inputLength);
                        }
                        // Unifying devices get a second chance with report id 0x11 and 20 bytes
                        // for output, and 0x10 and 7 bytes for input.
                        if (model.Kind == DeviceClass.Unifying)
                        {
                            if (expectedLength == 0 && ProbeReport(outputType, 0x11, 20, outputLength))
                            {
                                expectedLength = 20;
                            }
                            if (!inputReady)
                            {
                                inputReady = ProbeReport(inputType, 0x10, 7, inputLength);
                            }
                        }
                        // Output needs a known expected length that the device's maximum output
                        // length can hold. Input must also meet a minimum length: 7 for Unifying,
                        // otherwise the profile's input length.
                        var outputReady = expectedLength > 0 && outputLength >= expectedLength;
                        inputReady &= inputLength >= (model.Kind == DeviceClass.Unifying ? 7 : model.InputLength);
                        LogStatus($"probe {hid.DevicePath} input={inputLength} output={outputLength} inputReady={inputReady} outputReady={outputReady}");
                        // An interface that is usable neither way is skipped without being opened.
                        if (!outputReady && !inputReady)
                        {
                            continue;
                        }

                        ChannelReader.CheckCancellation(cancellationToken);
                        var stream = hid.Open();
                        // The stream is listed at once, so the finally block disposes it even if a
                        // later step in this iteration throws.
                        streams.Add(stream);

                        // Sets the timeout on each call and returns only the bytes actually read,
                        // trimming the padded buffer.
                        byte[] ReadInputReport(int timeout)
                        {
                            stream.ReadTimeout = timeout;
                            var buffer = new byte[inputLength];
                            return buffer.AsSpan(0, stream.Read(buffer, 0, buffer.Length)).ToArray();
                        }

                        // Zero-pads the data to the full output length; data longer than that
                        // makes `CopyTo` throw.
                        void SendReport(byte[] data, int timeout)
                        {
                            stream.WriteTimeout = timeout;
                            var report = new byte[outputLength];
                            data.CopyTo(report, 0);
                            // When a Unifying device was matched through the 20-byte fallback, the
                            // first byte is forced to 0x11 whatever the caller sent.
                            if (model.Kind == DeviceClass.Unifying && expectedLength == 20)
                            {
                                report[0] = 0x11;
                            }
                            LogStatus($"{(model.Feature ? "feature" : "output")} {hid.DevicePath} len={report.Length} data={Convert.ToHexString(report)}");
                            if (model.Feature)
                            {
                                stream.SetFeature(report);
                                return;
                            }
                            stream.Write(report);
                        }

                        // Puts the input report id in byte 0, as `GetFeature` expects, and returns
                        // the whole buffer untrimmed.
                        byte[] GetFeatureReport()
                        {
                            var buffer = new byte[inputLength];
                            buffer[0] = model.InputId;
                            stream.GetFeature(buffer);
                            return buffer;
                        }

                        var isFeature = model.Kind == DeviceClass.Feature;
                        // A Feature-kind channel gets only the feature getter for input; other
                        // kinds get the stream reader. Any delegate whose readiness failed is left
                        // null.
                        channels.Add(new DeviceChannel(
                            hid.DevicePath,
                            inputReady && !isFeature ? new Func<int, byte[]>(ReadInputReport) : null,
                            outputReady ? new Action<byte[], int>(SendReport) : null,
                            isFeature & inputReady ? new Func<byte[]>(GetFeatureReport) : null));
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        LogStatus($"open failed {hid.DevicePath} hr=0x{ex.HResult:X8} {ex.Message}");
                    }
                }

                // All gathered channels go to the reader together with the device's voltage cache,
                // even when the list is empty.
                return await ChannelReader.ReadFrameAsync(
                    model,
                    channels,
                    tracked.Voltage,
                    _clock,
                    cancellationToken,
                    LogStatus);
            }
            finally
            {
                foreach (var stream in streams)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Before any read succeeds, Unifying models offer no candidate id and do not promote a
        /// historical identity; other kinds offer `FallbackId`.
        /// </summary>
        private static DeviceRegistration CreateWirelessClaim(string callerId, TrackedDevice candidate) =>
            new()
            {
                PluginId = callerId,
                Source = DeviceSource.Logitech,
                PhysicalKey = candidate.PhysicalKey,
                VendorId = 0x046D,
                ProductId = (ushort)candidate.Model.Pid,
                RouteKey = candidate.Model.ModelKey,
                RoleKey = DeviceRoleKeys.DefaultMouseRole,
                MatchType = MatchKind.Pid,
                ModelKey = candidate.Model.ModelKey,
                CandidateDisplayName = candidate.Model.Name,
                CandidateDeviceId = candidate.ConfirmedId ?? (candidate.Model.Kind == DeviceClass.Unifying
                    ? null
                    : candidate.FallbackId),
                PromoteHistoricalIdentity = candidate.Model.Kind != DeviceClass.Unifying
            };

        /// <summary>
        /// Writes the registry entry first, then upserts the visible status under the confirmed id.
        /// The percentage is cast to int, and only a Charging state sets the charging flag.
        /// </summary>
        private static void PublishBattery(
            IBatteryProviderContext context,
            DeviceRegistration claim,
            TrackedDevice candidate,
            BatteryReading2 result)
        {
            var confirmedId = candidate.ConfirmedId;
            context.ApplyRegistry(new BatteryUpdate
            {
                PluginId = claim.PluginId,
                Source = DeviceSource.Logitech,
                PhysicalKey = candidate.PhysicalKey,
                VendorId = 0x046D,
                ProductId = (ushort)candidate.Model.Pid,
                RouteKey = candidate.Model.ModelKey,
                RoleKey = DeviceRoleKeys.DefaultMouseRole,
                ModelKey = candidate.Model.ModelKey,
                ConfirmedDeviceId = confirmedId,
                DisplayName = candidate.Model.Name,
                AssociationMembers = claim.AssociationMembers,
                PromoteHistoricalIdentity = claim.PromoteHistoricalIdentity
            });
            context.UpsertDevice(
                candidate.Model.Name,
                confirmedId,
                (int)result.BatteryPercentage,
                result.DisplayStatus,
                DeviceSource.Logitech,
                false,
                false,
                false,
                result.Status == BatteryState.Charging,
                false,
                null);
        }

        /// <summary>
        /// Waits on the same semaphore without a timeout, so it blocks until any running refresh
        /// finishes its pass.
        /// </summary>
        public void Dispose()
        {
            _sync.Wait();
            try
            {
                _disposed = true;
                _candidates.Clear();
                _liveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _resolvedPhysicalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                _sync.Release();
            }
        }
    }
}
