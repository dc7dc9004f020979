/*
 * Runs one sync pass over the enumerated HID interfaces, grouping them by physical key and
 * handling each group in key order. Each group is published to the host with any verified id. It
 * is then either refreshed through the host's channel fast path or probed for a battery report.
 * The probe uses a protocol-specific prober chosen from the single matching product profile. A
 * report whose firmware identity passes the whitelist updates the shared record, the registry and
 * the device's battery level. Any failure logs, marks or clears the record and moves on to the
 * next group.
 */
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Battery.Plugins;
using BatteryProtocol;
using Core;
using DeviceProfiles;

namespace Devices
{
    internal sealed partial class BatterySyncService
    {
        public void SyncDevices(
            IBatteryProviderContext context,
            int? channelNumber,
            IReadOnlyList<DeviceCandidate> probeCandidates,
            CancellationToken cancellationToken)
        {
            // The pause gate is checked before the loop and again per group, so a pause stops the
            // pass between devices.
            PauseGate.ThrowIfDisallowed();
            // Grouping and ordering both ignore case, so paths of one device that differ only in
            // letter case land in one group.
            foreach (var hidGroup in probeCandidates
                .GroupBy(static candidate => candidate.PhysicalKey, StringComparer.OrdinalIgnoreCase)
                .OrderBy(static group => group.Key, StringComparer.OrdinalIgnoreCase))
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();

                var candidates = hidGroup.OrderBy(
                    static candidate => candidate.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                // Sorting by path makes the representative interface, and thus the published
                // vendor, product and route key, stable across passes.
                var hid = candidates[0];
                // A new record starts with no device id and unverified; the same record is reused
                // on every later pass for this key.
                var state = _states.GetOrAdd(
                    hidGroup.Key,
                    static key => new DeviceRecord(key, null));

                // The id and name are passed only once the record is verified, so an unconfirmed
                // guess is never shown to the host.
                CandidatePublisher.Publish(
                    context,
                    new DeviceRegistration
                    {
                        PluginId = DeviceBatteryPlugin.DefaultMetadata.Id,
                        Source = DeviceSource.Ganss,
                        PhysicalKey = hidGroup.Key,
                        VendorId = hid.VendorId,
                        ProductId = hid.ProductId,
                        RouteKey = BuildRouteKey(hid),
                        RoleKey = "sidebox",
                        MatchType = MatchKind.Native
                    },
                    state.IsVerified ? state.DeviceId : null,
                    state.IsVerified ? state.DisplayName : null);

                // When no id is cached yet, the host may already know this key from an earlier
                // session; its id and name are adopted but do not make the record verified.
                if (string.IsNullOrWhiteSpace(state.DeviceId)
                    && context.TryResolveDevice(DeviceBatteryPlugin.DefaultMetadata.Id, hidGroup.Key, "sidebox", out var kernelDeviceId, out var kernelDisplayName))
                {
                    state.ApplyNames(kernelDeviceId, kernelDisplayName);
                }

                // With a channel number and a known id, a successful host-side level update skips
                // probing entirely; if the update fails, the device is probed.
                if (channelNumber.HasValue && !string.IsNullOrWhiteSpace(state.DeviceId)
                    && context.TryUpdateLevel(state.DeviceId, channelNumber.Value))
                {
                    continue;
                }

                // Each interface is looked up on its own, and profiles are deduplicated by model
                // key ignoring case, so several interfaces of one model count once.
                var productProfiles = candidates
                    .SelectMany(static candidate => DeviceLookup.FindDevices(candidate.VendorId, candidate.ProductId, candidate.ProductName))
                    .GroupBy(static profile => profile.ModelKey, StringComparer.OrdinalIgnoreCase)
                    .Select(static group => group.First())
                    .ToArray();
                // Probing goes ahead only if exactly one model matches and the combined
                // ResolveModelKey over all interfaces names that same model. Two different models,
                // or a disagreement, count as ambiguous.
                if (productProfiles.Length != 1
                    || DeviceLookup.ResolveModelKey(candidates.Select(static candidate => ((int)candidate.VendorId, (int)candidate.ProductId, candidate.ProductName))) != productProfiles[0].ModelKey)
                {
                    Log(state, productProfiles.Length == 0
                        ? "No product profile matches this device"
                        : "Product identity is ambiguous");
                    continue;
                }

                var productProfile = productProfiles[0];
                _log($"Probing model {productProfile.ModelKey}, protocol {productProfile.Protocol}, cached model {state.ModelKey}, verified {state.IsVerified}, key {hidGroup.Key}");

                // Only interfaces that have a query endpoint and whose own lookup includes the
                // chosen model are probed, so a sibling interface mapped to another model is left
                // out.
                var queryCandidates = candidates
                    .Where(static candidate => candidate.QueryCandidate is not null)
                    .Where(candidate => DeviceLookup.FindDevices(candidate.VendorId, candidate.ProductId, candidate.ProductName)
                        .Any(profile => string.Equals(profile.ModelKey, productProfile.ModelKey, StringComparison.OrdinalIgnoreCase)))
                    .Select(static candidate => candidate.QueryCandidate!)
                    .ToArray();
                if (queryCandidates.Length == 0)
                {
                    MarkUnsupported(context, state, "No standard Input report");
                    continue;
                }

                // One stopwatch is shared with the prober, which measures its own time budget from
                // this point.
                var stopwatch = Stopwatch.StartNew();
                BatteryReport2 sample;
                bool found;
                // The cached successful path is handed to every prober so it can try the last
                // working interface first.
                switch (productProfile.Protocol)
                {
                    case ProtocolKind.Legacy:
                        found = DeviceProber.ProbeCandidates(queryCandidates, state.SuccessfulPath, () => stopwatch.ElapsedMilliseconds,
                            PauseGate.ThrowIfDisallowed, cancellationToken, LogLegacy, out sample);
                        break;
                    case ProtocolKind.Extended:
                        found = SampleCollector.TryCollectSample(queryCandidates, state.SuccessfulPath, () => stopwatch.ElapsedMilliseconds,
                            PauseGate.ThrowIfDisallowed, cancellationToken, LogExtended, out sample);
                        break;
                    // Standard and any other protocol value fall through to ProbeRunner.
                    default:
                        found = ProbeRunner.TryProbe(queryCandidates, state.SuccessfulPath, () => stopwatch.ElapsedMilliseconds,
                            PauseGate.ThrowIfDisallowed, cancellationToken, Log, out sample);
                        break;
                }

                if (!found)
                {
                    MarkUnsupported(context, state, "Battery report not found");
                    continue;
                }

                // The firmware-reported manufacturer and product ids must match the whitelist of
                // the chosen profile; a mismatch clears the record instead of persisting it.
                var resolvedProfile = DeviceLookup.MatchIdentity(productProfile, sample.Manufacturer, sample.Product);
                if (resolvedProfile is null)
                {
                    Log(state, $"Firmware is absent from the identity whitelist: VID={sample.Manufacturer}, PID={sample.Product}");
                    continue;
                }

                // The device id is derived from the resolved profile and the physical key, so the
                // same device keeps the same id on later passes.
                var deviceId = DeviceLookup.DescribeDevice(resolvedProfile, hidGroup.Key);
                state.ApplyDevice(resolvedProfile, sample, deviceId);
                var confirmedDeviceId = state.DeviceId;
                // The registry uses the interface that actually answered, falling back to the
                // representative when the sample path matches no candidate.
                var queryCandidate = candidates.FirstOrDefault(candidate =>
                    string.Equals(candidate.Path, sample.Path, StringComparison.OrdinalIgnoreCase)) ?? hid;

                context.ApplyRegistry(new BatteryUpdate
                {
                    PluginId = DeviceBatteryPlugin.DefaultMetadata.Id,
                    Source = DeviceSource.Ganss,
                    PhysicalKey = hidGroup.Key,
                    VendorId = queryCandidate.VendorId,
                    ProductId = queryCandidate.ProductId,
                    RouteKey = BuildRouteKey(queryCandidate),
                    RoleKey = "sidebox",
                    ModelKey = resolvedProfile.ModelKey,
                    DisplayName = resolvedProfile.DisplayName,
                    ConfirmedDeviceId = confirmedDeviceId
                });

                // The observation time comes from the injected clock, so tests can fix it.
                var observedAtUtc = _utcNow();
                context.UpsertDevice(resolvedProfile.DisplayName, confirmedDeviceId, sample.Percent, "GANSS", DeviceSource.Ganss,
                    false, false, false, state.IsCharging, false, observedAtUtc);
                // The channel is notified only after the device has been upserted under its
                // confirmed id.
                if (channelNumber.HasValue)
                    context.NotifyBatteryLevel(confirmedDeviceId, channelNumber.Value);

                // Only Standard samples carry a raw state byte worth logging; for other protocols
                // it is shown as N/A.
                var rawText = productProfile.Protocol == ProtocolKind.Standard
                    ? sample.RawState.ToString("X2")
                    : "N/A";
                _log($"Battery read: model {resolvedProfile.ModelKey}, protocol {productProfile.Protocol}, battery {sample.Percent}%, raw {rawText}, charging={state.IsCharging}, key {hidGroup.Key}, device {confirmedDeviceId}");
            }
        }
    }
}
