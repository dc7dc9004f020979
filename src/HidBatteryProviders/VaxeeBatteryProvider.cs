/*
 * Finds USB HID devices with one fixed vendor ID, groups their interfaces by a physical device
 * key, and reads battery level through a feature-report query and reply. StartScanAsync and
 * ReportValueAsync share the same flow: scan GUIDs, then on a thread-pool task list devices, build
 * ranked endpoint groups, refresh the matching DeviceEntry in _identities, try endpoints in score
 * order until one reply parses, and upsert the result into the context. Both product IDs map to
 * the wireless ID as their canonical PID, so wired and wireless sightings of one mouse can share a
 * device id. Entries whose key is gone are pruned at the end. Cancellation and PauseGate are
 * checked between groups and endpoints, and PauseBlockedException always reaches the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using DeviceProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using UsbCapture;

namespace HidBatteryProviders
{
    /// <summary>
    /// Keeps state across calls in _identities, so the scan and report paths must run against the
    /// same instance for verified state, preferred paths and shared ids to carry over.
    /// </summary>
    public sealed class VaxeeBatteryProvider : IBatteryProvider
    {
        private const string ProviderName = "VAXEE 2.4G Device";
        private const int VendorId = 0x3057;
        private const ushort WirelessProductId = 0x2001;
        private const ushort WiredProductId = 0x1011;
        /// <summary>
        /// Total time one endpoint gets to return a parseable reply after the query is sent, with
        /// 50 ms pauses between attempts.
        /// </summary>
        private const int ReadWindowMs = 3000;

        /// <summary>
        /// Both product IDs map to the same name; membership here also adds 8 to an endpoint's
        /// score.
        /// </summary>
        private static readonly Dictionary<ushort, string> KnownNames = new()
        {
            [WirelessProductId] = "Mouse",
            [WiredProductId] = "Mouse",
        };

        /// <summary>
        /// Keyed by the physical key from DeviceScanner.ResolveDeviceKey, case-insensitive. Entries
        /// outlive a single scan and hold verified state, canonical PID and the last working path.
        /// ConcurrentDictionary allows TryRemove while the same dictionary is being enumerated in
        /// the prune and adopt steps.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceEntry> _identities = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Saved on every call so PruneOrphanedIdentities can remove devices from the UI; it is
        /// null only before the first call.
        /// </summary>
        private IBatteryProviderContext? _context;

        public string Name => ProviderName;

        public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        {
            _context = context;

            // The GUID cache is awaited before the blocking work and passed to BuildEndpointGroups
            // to resolve each device's physical key.
            var guidCache = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            await Task.Run(() =>
            {
                try
                {
                    var hidDevices = DeviceList.Local.GetHidDevices()
                        .Where(d => d.VendorID == VendorId)
                        .Where(DeviceScanner.IsUsbDevice)
                        .ToList();

                    var endpointGroups = BuildEndpointGroups(hidDevices, guidCache);

                    Logger.Debug($"[Vaxee] VID=0x{VendorId:X4} hid_devices={hidDevices.Count} endpoint_keys={endpointGroups.Count} state=live_staged_refresh");

                    // Snapshot of the keys seen in this scan; any entry whose key is not in it is
                    // pruned after the loop.
                    var activePhysicalKeys = new HashSet<string>(endpointGroups.Keys, StringComparer.OrdinalIgnoreCase);
                    
                    foreach (var group in endpointGroups)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();

                        var physicalKey = group.Key;
                        var endpoints = group.Value;
                        // A new entry's DeviceId combines a table string with the physical key.
                        // ApplyProductMetadata may replace it at once when the canonical PID is
                        // the wireless one.
                        var state = _identities.GetOrAdd(physicalKey, key => new DeviceEntry(key, DeviceScanner.CombineKey(StringTable.uT(), key)));

                        // Metadata and name are refreshed before the read, so a failed read still
                        // leaves the entry with current PID, id and name.
                        ApplyProductMetadata(state, endpoints);
                        state.DisplayName = ResolveDisplayName(endpoints, state.CanonicalPid);

                        foreach (var endpoint in endpoints)
                        {
                            Logger.Debug($"[Vaxee] Candidate name='{state.DisplayName}' pid=0x{endpoint.ProductID:X4} devicePath='{endpoint.DevicePath}'");
                            Logger.Debug($"[Vaxee] IO input={endpoint.GetMaxInputReportLength()} output={endpoint.GetMaxOutputReportLength()} feature={endpoint.GetMaxFeatureReportLength()}");
                        }

                        // When the read fails, an entry verified by an earlier read is published
                        // through the flagged path with a "Discharging" status and stays listed.
                        // An entry never verified stays hidden from the UI until a read succeeds.
                        if (!TryReadBatteryFromEndpoints(endpoints, state, cancellationToken, out var batteryResult))
                        {
                            if (state.IsVerified)
                            {
                                Logger.Debug($"[Vaxee] Skipped '{state.DisplayName}' | Key={state.DeviceId} | read_failed");
                                BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Vaxee, "Discharging");
                                state.UiReported = true;
                            }
                            continue;
                        }

                        // Runs before UpsertDevice because it may change DeviceId by adopting
                        // another entry's id, and the upsert must use the final id.
                        ApplyVerifiedReading(physicalKey, state, endpoints, batteryResult);
                        state.UiReported = true;
                        
                        context.UpsertDevice(
                            state.DisplayName,
                            state.DeviceId,
                            batteryResult.Percent,
                            batteryResult.IsCharging ? "Charging" : "Discharging",
                            DeviceSource.Vaxee,
                            false,
                            false,
                            false,
                            batteryResult.IsCharging,
                            false,
                            null
                        );

                        Logger.Debug($"[Vaxee] Battery | name='{state.DisplayName}' pid=0x{batteryResult.ProductId:X4} canonical=0x{state.CanonicalPid:X4} battery={batteryResult.Percent}% charging={batteryResult.IsCharging}");
                    }
                    
                    // Reached only when the loop finishes; a cancellation or pause exception skips
                    // pruning for this pass.
                    PruneOrphanedIdentities(activePhysicalKeys);
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Error("[Vaxee] Refresh failed.", ex);
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike StartScanAsync, this walks the entries already in _identities, so a device not
        /// yet known is never added here. Every known entry is sent the threshold before its
        /// presence is checked.
        /// </summary>
        public async Task ReportValueAsync(IBatteryProviderContext context, int thresholdPercent, CancellationToken cancellationToken)
        {
            _context = context;

            var guidCache = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            await Task.Run(() =>
            {
                try
                {
                    var hidDevices = DeviceList.Local.GetHidDevices()
                        .Where(d => d.VendorID == VendorId)
                        .Where(DeviceScanner.IsUsbDevice)
                        .ToList();

                    var endpointGroups = BuildEndpointGroups(hidDevices, guidCache);

                    foreach (var pair in _identities)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        PauseGate.ThrowIfDisallowed();

                        var state = pair.Value;
                        context.NotifyBatteryLevel(state.DeviceId, thresholdPercent);

                        // An entry with no endpoints in this scan is not read; it is pruned below
                        // because its key is missing from endpointGroups.
                        if (!endpointGroups.TryGetValue(pair.Key, out var endpoints))
                        {
                            continue;
                        }

                        ApplyProductMetadata(state, endpoints);
                        state.DisplayName = ResolveDisplayName(endpoints, state.CanonicalPid);

                        if (TryReadBatteryFromEndpoints(endpoints, state, cancellationToken, out var batteryResult))
                        {
                            ApplyVerifiedReading(pair.Key, state, endpoints, batteryResult);
                            context.UpsertDevice(
                                state.DisplayName,
                                state.DeviceId,
                                batteryResult.Percent,
                                batteryResult.IsCharging ? "Charging" : "Discharging",
                                DeviceSource.Vaxee,
                                false,
                                false,
                                false,
                                batteryResult.IsCharging,
                                false,
                                null
                            );
                        }
                        else if (state.IsVerified)
                        {
                            Logger.Debug(StringTable.GetCachedString12643() + state.DisplayName + StringTable.HK() + state.DeviceId);
                            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, state.DisplayName, state.DeviceId, DeviceSource.Vaxee, "Discharging");
                        }
                    }

                    // Pruning uses the keys of the current groups, the same rule StartScanAsync
                    // applies.
                    PruneOrphanedIdentities(endpointGroups.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is not PauseBlockedException)
                {
                    Logger.Error("[Vaxee] LEGACY APP refresh failed.", ex);
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Order matters: CanonicalPid must be set from the reply's PID before
        /// AdoptVerifiedIdentity, which matches other entries on it. The name is then resolved
        /// again from the updated canonical PID.
        /// </summary>
        private void ApplyVerifiedReading(string physicalKey, DeviceEntry entry, IReadOnlyList<HidDevice> endpoints, BatteryReading reading)
        {
            entry.LastSeenPid = reading.ProductId;
            entry.CanonicalPid = ResolveCanonicalPid(reading.ProductId, entry.CanonicalPid);
            ApplyCanonicalDeviceId(entry);
            AdoptVerifiedIdentity(physicalKey, entry, reading.ProductId);
            entry.IsVerified = true;
            entry.DisplayName = ResolveDisplayName(endpoints, entry.CanonicalPid);
        }

        /// <summary>
        /// Removes entries whose key was not seen. The UI device is removed only when no remaining
        /// entry shares its DeviceId. Two keys can share one id because every wireless-canonical
        /// entry gets the same formatted id.
        /// </summary>
        private void PruneOrphanedIdentities(IReadOnlySet<string> activePhysicalKeys)
        {
            foreach (var pair in _identities)
            {
                if (!activePhysicalKeys.Contains(pair.Key) && _identities.TryRemove(pair.Key, out DeviceEntry? removed))
                {
                    Logger.Debug(StringTable.bnD() + removed.DisplayName + StringTable.HK() + removed.DeviceId);
                    if (!IsDeviceIdInUse(removed.DeviceId, pair.Key))
                    {
                        _context?.RemoveDevice(removed.DeviceId);
                    }
                }
            }
        }

        /// <summary>
        /// True when an entry other than excludedKey carries the same DeviceId, compared
        /// case-insensitively.
        /// </summary>
        private bool IsDeviceIdInUse(string deviceId, string excludedKey)
        {
            return _identities.Any(pair =>
                !string.Equals(pair.Key, excludedKey, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(pair.Value.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Merges identities when a mouse reappears under a new physical key. Suppose key A was
        /// verified and key B now reads with the wired PID: both have canonical PID 0x2001. If A is
        /// the only other verified entry with that PID, B takes A's id and UI flag, takes A's path
        /// if B has none, and A is removed. With zero or several matches nothing changes, because
        /// the match would be unclear.
        /// </summary>
        private void AdoptVerifiedIdentity(string physicalKey, DeviceEntry entry, ushort productId)
        {
            ushort canonicalPid = entry.CanonicalPid;
            // 0 means no canonical PID is known, so there is nothing to match on.
            if (canonicalPid == 0)
            {
                return;
            }

            List<(string Key, DeviceEntry Entry)> matches = _identities
                .Where(pair => !string.Equals(pair.Key, physicalKey, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (Key: pair.Key, Entry: pair.Value))
                .Where(item => item.Entry.IsVerified && item.Entry.CanonicalPid == canonicalPid)
                .ToList();

            if (matches.Count != 1)
            {
                return;
            }

            var match = matches[0];
            // When ApplyCanonicalDeviceId already gave both entries the same id, the method
            // returns here and the old entry is left for pruning. IsDeviceIdInUse then keeps the
            // shared id in the UI.
            if (string.Equals(entry.DeviceId, match.Entry.DeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string previousDeviceId = entry.DeviceId;
            entry.DeviceId = match.Entry.DeviceId;
            entry.UiReported = match.Entry.UiReported;
            if (string.IsNullOrWhiteSpace(entry.PreferredDevicePath))
            {
                entry.PreferredDevicePath = match.Entry.PreferredDevicePath;
            }

            if (_identities.TryRemove(match.Key, out _))
            {
                Logger.Debug($"{StringTable.bnE()}{productId:X4}{StringTable.bne()}{canonicalPid:X4}{StringTable.bnF()}{match.Key}{StringTable.bnf()}{physicalKey}{StringTable.bnG()}{entry.DeviceId}{StringTable.bng()}{previousDeviceId}");
            }
        }

        /// <summary>
        /// Endpoints are sorted by ScoreEndpoint descending, then by PID and by path. This makes
        /// the order stable between scans, and index 0 is the best-scoring endpoint, which
        /// ApplyProductMetadata uses.
        /// </summary>
        private static Dictionary<string, List<HidDevice>> BuildEndpointGroups(IEnumerable<HidDevice> hidDevices, IReadOnlyDictionary<string, Guid> guidCache)
        {
            return hidDevices
                .GroupBy(device => DeviceScanner.ResolveDeviceKey(device, guidCache), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderByDescending(ScoreEndpoint)
                        .ThenBy(device => device.ProductID)
                        .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the PID from the top-ranked endpoint only. An unknown PID resolves to the existing
        /// canonical value, or to 0, which leaves the entry's canonical PID and id unchanged.
        /// </summary>
        private static void ApplyProductMetadata(DeviceEntry state, IReadOnlyList<HidDevice> endpoints)
        {
            if (endpoints.Count == 0)
            {
                return;
            }

            ushort productId = (ushort)endpoints[0].ProductID;
            state.LastSeenPid = productId;
            ushort canonicalPid = ResolveCanonicalPid(productId, state.CanonicalPid);
            if (canonicalPid != 0)
            {
                state.CanonicalPid = canonicalPid;
                ApplyCanonicalDeviceId(state);
            }
        }

        /// <summary>
        /// Only the wireless canonical PID gets an id built from vendor and PID. Any other entry
        /// keeps the key-based id it was created with.
        /// </summary>
        private static void ApplyCanonicalDeviceId(DeviceEntry state)
        {
            if (state.CanonicalPid == WirelessProductId)
            {
                state.DeviceId = BatteryTextFormatter.FormatDeviceStatus(StringTable.uT(), VendorId, state.CanonicalPid);
            }
        }

        /// <summary>
        /// The endpoint that last worked gets 8 extra points. For example, an endpoint scoring 36
        /// loses to a preferred one scoring 30, since 30 + 8 = 38. Endpoints are tried in that
        /// order, and the first success is recorded as the new preferred path.
        /// </summary>
        private static bool TryReadBatteryFromEndpoints(IReadOnlyList<HidDevice> endpoints, DeviceEntry state, CancellationToken cancellationToken, out BatteryReading batteryResult)
        {
            batteryResult = default;
            string preferredPath = state.PreferredDevicePath;

            IOrderedEnumerable<HidDevice> orderedEndpoints = endpoints
                .OrderByDescending(device => ScoreEndpoint(device) + ScorePreferredPath(device, preferredPath))
                .ThenBy(device => device.ProductID)
                .ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase);

            foreach (HidDevice endpoint in orderedEndpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                if (TryReadBatteryFromDevice(endpoint, state, cancellationToken, out batteryResult))
                {
                    state.PreferredDevicePath = endpoint.DevicePath ?? string.Empty;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends one query with SetFeature, then polls GetFeature into a fresh buffer until a reply
        /// parses or ReadWindowMs passes. Any exception except PauseBlockedException is logged and
        /// returns false, so the caller moves to the next endpoint. The trace id is the first 8
        /// characters of a new Guid and ties together the log lines of one attempt.
        /// </summary>
        private static bool TryReadBatteryFromDevice(HidDevice device, DeviceEntry state, CancellationToken cancellationToken, out BatteryReading batteryResult)
        {
            batteryResult = default;
            string traceId = Guid.NewGuid().ToString(StringTable.iD()).Substring(0, 8);

            try
            {
                // Endpoints with feature reports shorter than 64 bytes are skipped without being
                // opened.
                if (!SupportsFeatureReports(device))
                {
                    Logger.Debug($"{StringTable.bnh()}{traceId}{StringTable.afm()}{device.ProductID:X4}{StringTable.afN()}{device.GetMaxFeatureReportLength()}{StringTable.Wt()}{device.DevicePath}");
                    return false;
                }

                using (HidStream stream = device.Open())
                {
                    stream.ReadTimeout = 250;

                    // Query and reply buffers are sized to the endpoint's own maximum
                    // feature-report length.
                    byte[] request = PacketBuilder.CreateQueryPacket(device.GetMaxFeatureReportLength());
                    Logger.Debug($"{StringTable.bnh()}{traceId}{StringTable.afo()}{request.Length}{StringTable.aFs()}{ToHex(request)}");
                    stream.SetFeature(request);

                    Stopwatch stopwatch = Stopwatch.StartNew();
                    int attempt = 0;
                    while (stopwatch.ElapsedMilliseconds < ReadWindowMs)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        attempt++;

                        byte[] response = PacketBuilder.CreateBasePacket(device.GetMaxFeatureReportLength());
                        stream.GetFeature(response);
                        Logger.Debug($"{StringTable.bnh()}{traceId}{StringTable.afP()}{attempt}{StringTable.afp()}{response.Length}{StringTable.aFs()}{ToHex(response)}");

                        if (TryParseBatteryResponse(response, (ushort)device.ProductID, out batteryResult, out int offset, out string failureReason))
                        {
                            Logger.Debug($"{StringTable.bnh()}{traceId}{StringTable.afQ()}{offset}{StringTable.aWE()}{device.ProductID:X4}{StringTable.afq()}{batteryResult.Percent}{StringTable.aGD()}{batteryResult.IsCharging}{StringTable.Wt()}{device.DevicePath}");
                            return true;
                        }

                        Logger.Warn($"{StringTable.bnh()}{traceId}{StringTable.bnI()}{device.ProductID:X4}{StringTable.alW()}{attempt}{StringTable.VY()}{failureReason}");

                        // Sleeps only while time remains, so no pause is added after the last
                        // attempt.
                        if (stopwatch.ElapsedMilliseconds < ReadWindowMs)
                        {
                            Thread.Sleep(50);
                        }
                    }

                    Logger.Warn($"{StringTable.bnh()}{traceId}{StringTable.bni()}{ReadWindowMs}{StringTable.Wt()}{device.DevicePath}");
                    return false;
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
                Logger.Warn($"{StringTable.bnh()}{traceId}{StringTable.bnJ()}{device.ProductID:X4}{StringTable.Wt()}{device.DevicePath}{StringTable.afs()}{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks for the reply prefix at offset 0, then at offset 1, to allow a leading byte. The
        /// level byte sits 5 past the offset and is scaled by 5: a raw value of 14 gives 70%. A raw
        /// value of 21 gives 105, which fails at once without trying offset 1. Charging is taken
        /// from the product ID, not from the reply.
        /// </summary>
        private static bool TryParseBatteryResponse(byte[] response, ushort productId, out BatteryReading batteryResult, out int offset, out string failureReason)
        {
            batteryResult = default;
            offset = -1;
            failureReason = string.Empty;

            foreach (int candidateOffset in new[] { 0, 1 })
            {
                // The buffer must reach index offset + 5 for the level byte to exist.
                if (response.Length <= candidateOffset + 5)
                {
                    continue;
                }

                bool prefixMatches = true;
                for (int i = 0; i < PacketBuilder.ResponsePrefix.Length; i++)
                {
                    if (response[candidateOffset + i] != PacketBuilder.ResponsePrefix[i])
                    {
                        prefixMatches = false;
                        break;
                    }
                }

                if (!prefixMatches)
                {
                    continue;
                }

                int rawLevel = response[candidateOffset + 5];
                int percent = rawLevel * 5;
                // Percent comes from a byte, so only the upper bound can fail; raw values 0 to 20
                // pass.
                if (percent < 0 || percent > 100)
                {
                    failureReason = $"{StringTable.bnj()}{rawLevel}{StringTable.awe()}{percent}{StringTable.aFA()}{candidateOffset}";
                    return false;
                }

                batteryResult = new BatteryReading(percent, IsChargingProductId(productId), productId);
                offset = candidateOffset;
                return true;
            }

            // When no offset matches, the reason includes the first six bytes of the reply, or
            // fewer if the reply is shorter.
            string head = ToHex(response.Take(Math.Min(response.Length, 6)).ToArray());
            failureReason = StringTable.bnK() + head;
            return false;
        }

        private static bool SupportsFeatureReports(HidDevice device)
        {
            // The same 64-byte minimum decides whether an endpoint is tried at all.
            return device.GetMaxFeatureReportLength() >= 64;
        }

        /// <summary>
        /// Ranks endpoints by how likely they are to answer the query. For example, a 64-byte
        /// feature report (+24), input (+4) and output (+2) reports, a known PID (+8) and a
        /// specific product name (+4) total 42. Generic names or paths lose 8 each, one path
        /// substring loses 4 and another adds 1.
        /// </summary>
        private static int ScoreEndpoint(HidDevice device)
        {
            int score = 0;
            int featureLength = device.GetMaxFeatureReportLength();
            string path = device.DevicePath ?? string.Empty;
            string productName = GetProductName(device);
            ushort productId = (ushort)device.ProductID;

            // An exact 64-byte length scores higher than any longer length.
            if (featureLength == 64)
            {
                score += 24;
            }
            else if (featureLength > 64)
            {
                score += 16;
            }

            if (device.GetMaxInputReportLength() > 0)
            {
                score += 4;
            }

            if (device.GetMaxOutputReportLength() > 0)
            {
                score += 2;
            }

            if (KnownNames.ContainsKey(productId))
            {
                score += 8;
            }

            if (!string.IsNullOrWhiteSpace(productName))
            {
                if (IsGenericName(productName))
                {
                    score -= 8;
                }
                else
                {
                    score += 4;
                }
            }

            if (IsGenericName(path))
            {
                score -= 8;
            }

            if (path.IndexOf(StringTable.bNv(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score -= 4;
            }

            if (path.IndexOf(StringTable.bms(), StringComparison.OrdinalIgnoreCase) >= 0)
            {
                score++;
            }

            return score;
        }

        /// <summary>
        /// Adds the bonus only when a preferred path is set and matches the device path exactly,
        /// ignoring case.
        /// </summary>
        private static int ScorePreferredPath(HidDevice device, string preferredPath)
        {
            if (string.IsNullOrWhiteSpace(preferredPath) || !string.Equals(device.DevicePath, preferredPath, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            return 8;
        }

        /// <summary>
        /// Both known PIDs map to the wireless PID. An unknown PID keeps the current canonical
        /// value, which may be 0.
        /// </summary>
        private static ushort ResolveCanonicalPid(ushort productId, ushort currentCanonicalPid)
        {
            if (productId == WirelessProductId || productId == WiredProductId)
            {
                return WirelessProductId;
            }

            if (currentCanonicalPid != 0)
            {
                return currentCanonicalPid;
            }

            return 0;
        }

        /// <summary>
        /// Charging state is inferred only from the wired PID being present, not from any byte in
        /// the reply.
        /// </summary>
        private static bool IsChargingProductId(ushort productId)
        {
            return productId == WiredProductId;
        }

        /// <summary>
        /// Tries, in order: the name for the canonical PID, the name for any endpoint's known PID,
        /// the first specific product name, any product name, and finally a default string.
        /// </summary>
        private static string ResolveDisplayName(IEnumerable<HidDevice> endpoints, ushort canonicalPid)
        {
            if (canonicalPid != 0 && KnownNames.TryGetValue(canonicalPid, out string? knownName))
            {
                return knownName;
            }

            foreach (HidDevice endpoint in endpoints)
            {
                if (KnownNames.TryGetValue((ushort)endpoint.ProductID, out knownName))
                {
                    return knownName;
                }
            }

            foreach (HidDevice endpoint in endpoints)
            {
                string productName = GetProductName(endpoint);
                if (!string.IsNullOrWhiteSpace(productName) && !IsGenericName(productName))
                {
                    return productName;
                }
            }

            foreach (HidDevice endpoint in endpoints)
            {
                string productName = GetProductName(endpoint);
                if (!string.IsNullOrWhiteSpace(productName))
                {
                    return productName;
                }
            }

            return StringTable.bnk();
        }

        /// <summary>
        /// Returns empty when the name is blank, equals one excluded string, or the lookup throws;
        /// PauseBlockedException still propagates.
        /// </summary>
        private static string GetProductName(HidDevice device)
        {
            try
            {
                string productName = device.GetProductName();
                if (!string.IsNullOrWhiteSpace(productName) && !string.Equals(productName, StringTable.Oy(), StringComparison.OrdinalIgnoreCase))
                {
                    return productName;
                }
            }
            catch (Exception ex) when (ex is not PauseBlockedException)
            {
            }

            return string.Empty;
        }

        private static bool IsGenericName(string value)
        {
            return value.IndexOf(StringTable.bmT(), StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf(StringTable.bmt(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Produces space-separated hex pairs such as "0A 1B 2C" for log output.
        /// </summary>
        private static string ToHex(IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(bytes.ToArray()).Replace('-', ' ');
        }

        /// <summary>
        /// Mutable per-key state. PhysicalKey never changes, while DeviceId can be replaced by
        /// ApplyCanonicalDeviceId or AdoptVerifiedIdentity.
        /// </summary>
        private sealed class DeviceEntry
        {
            public DeviceEntry(string physicalKey, string deviceId)
            {
                PhysicalKey = physicalKey;
                DeviceId = deviceId;
            }

            public string PhysicalKey { get; }
            public string DeviceId { get; set; }
            public string DisplayName { get; set; } = StringTable.bnk();
            public string PreferredDevicePath { get; set; } = string.Empty;
            public ushort LastSeenPid { get; set; }
            public ushort CanonicalPid { get; set; }
            /// <summary>
            /// Set only after a successful read. It decides flagged publishing on failure and
            /// whether this entry can be adopted by another.
            /// </summary>
            public bool IsVerified { get; set; }
            /// <summary>
            /// Copied from the matched entry when an identity is adopted.
            /// </summary>
            public bool UiReported { get; set; }
        }

        /// <summary>
        /// ProductId is the PID of the endpoint that answered; it drives IsCharging and the
        /// canonical PID.
        /// </summary>
        private readonly record struct BatteryReading(int Percent, bool IsCharging, ushort ProductId);
    }
}
