/*
 * Merges HID endpoints that show up under different physical keys, one for each product ID, into
 * one logical device for each canonical key. DeviceRegistry loads a map from physical key to
 * canonical key out of JSON. Reconcile takes the current endpoint list, may learn or merge
 * mappings, groups the endpoints by resolved key, creates or refreshes BatteryDevice entries and
 * removes devices that are absent. PersistMapping writes the map back through the save callback.
 * Each BatteryDevice registers itself with the provider context, may adopt an earlier device ID
 * from it, and reports battery level or offline state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using Localization;

namespace App.Aula;

internal sealed class DeviceRegistry
{
    /// <summary>
    /// Maps a physical key to a canonical key, ignoring case, and a key with no entry is its own
    /// canonical key.
    /// </summary>
    private readonly Dictionary<string, string> _mappings;
    private readonly Action<string> _save;
    /// <summary>
    /// Holds the JSON last passed to the save callback and is null until the first save, so an
    /// unchanged map is not saved again.
    /// </summary>
    private string? _savedMappings;
    /// <summary>
    /// Live devices, keyed by canonical key.
    /// </summary>
    private readonly Dictionary<string, BatteryDevice> _pairings = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null input falls back to the default mappings, JSON that cannot be parsed gives an empty
    /// map, and a JSON null also gives an empty map.
    /// </summary>
    public DeviceRegistry(string? json, Action<string> save)
    {
        _save = save;
        try
        {
            _mappings = new(
                JsonSerializer.Deserialize<Dictionary<string, string>>(json ?? StringTable.DefaultMappingsJson()) ?? [],
                StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            _mappings = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public IReadOnlyCollection<BatteryDevice> States => _pairings.Values;

    private string Resolve(string physicalKey)
        => _mappings.TryGetValue(physicalKey, out var canonical) ? canonical : physicalKey;

    public IReadOnlyList<BatteryDevice> Reconcile(
        IReadOnlyList<DeviceKey> endpointEntries,
        IBatteryProviderContext context)
    {
        // Duplicate entries are removed by DeviceKey equality.
        var endpoints = endpointEntries.Distinct().ToList();
        var idleKeys = endpoints
            .Where(e => e.ProductId == KunPengProtocol.ProductIdIdle)
            .Select(e => e.PhysicalKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var chargingKeys = endpoints
            .Where(e => e.ProductId == KunPengProtocol.ProductIdCharging)
            .Select(e => e.PhysicalKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // When exactly one idle and one charging physical key are present, they are taken to be
        // the two modes of one device and merged, unless they already resolve to the same key or
        // both are already mapped.
        if (idleKeys.Count == 1 && chargingKeys.Count == 1)
        {
            var idleKey = Resolve(idleKeys[0]);
            var chargingKey = Resolve(chargingKeys[0]);

            var bothMapped = _mappings.ContainsKey(idleKeys[0])
                && _mappings.ContainsKey(chargingKeys[0]);
            if (!idleKey.Equals(chargingKey, StringComparison.OrdinalIgnoreCase)
                && !bothMapped)
            {
                // The idle side wins if it already has a device or a mapping, or if neither side
                // has either; otherwise the charging side wins. For example, a new idle key next
                // to a charging key that already has a device gives the win to the charging side.
                var winningCanonical = _pairings.ContainsKey(idleKey)
                    || _mappings.ContainsKey(idleKeys[0])
                    || (!_pairings.ContainsKey(chargingKey)
                        && !_mappings.ContainsKey(chargingKeys[0]))
                    ? idleKey
                    : chargingKey;
                var displacedCanonical = winningCanonical.Equals(idleKey, StringComparison.OrdinalIgnoreCase)
                    ? chargingKey
                    : idleKey;
                // Every physical key that pointed at the losing canonical key is moved to the
                // winner, so older keys follow the merge.
                var mappedDisplaced = _mappings
                    .Where(kvp => kvp.Value.Equals(displacedCanonical, StringComparison.OrdinalIgnoreCase))
                    .Select(kvp => kvp.Key)
                    .ToList();
                foreach (var key in mappedDisplaced)
                    _mappings[key] = winningCanonical;

                _mappings[idleKeys[0]] = _mappings[chargingKeys[0]] = winningCanonical;

                // If the losing side had a live device, the context is told that its ID is
                // replaced by the winner's ID, or by the ID the winner will get once it is
                // created.
                if (_pairings.Remove(displacedCanonical, out var displaced))
                {
                    context.UpdateDeviceStatus(
                        displaced.Id,
                        _pairings.TryGetValue(winningCanonical, out var winner)
                            ? winner.Id
                            : StringTable.DeviceIdPrefix() + winningCanonical,
                        DeviceSource.Betop,
                        StringTable.DeviceDisplayName());
                }
            }
        }
        else if (endpoints.Count == 1 && _pairings.Count == 1)
        {
            // When a single unmapped endpoint appears while exactly one device is known, and that
            // device has no endpoint with this product ID, it is mapped onto that device. An
            // example is a device first seen idle that now shows only a charging endpoint under a
            // new key.
            if (!_mappings.ContainsKey(endpoints[0].PhysicalKey))
            {
                var existing = _pairings.Values.Single();
                if (existing.Endpoints.All(ep => ep.ProductId != endpoints[0].ProductId))
                {
                    _mappings[endpoints[0].PhysicalKey] = existing.PhysicalKey;
                }
            }
        }

        var groups = endpoints.GroupBy(e => Resolve(e.PhysicalKey),
            StringComparer.OrdinalIgnoreCase).ToList();

        var incomingPhysicalKeys = groups
            .Select(g => g.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            // An existing device keeps its Id, Verified and Historical values, and only a new
            // canonical key creates a new device.
            if (!_pairings.TryGetValue(group.Key, out var pairing))
            {
                _pairings[group.Key] = pairing = new BatteryDevice(group.Key);
            }
            // The endpoint list is replaced as a whole, and Charging is worked out again from it.
            pairing.Endpoints = group.ToArray();
            pairing.Discover(context);
        }

        // The keys are copied before removal so the dictionary is not changed while it is being
        // read, and an empty input removes every device.
        var absentPhysicalKeys = _pairings.Keys
            .Where(k => !incomingPhysicalKeys.Contains(k))
            .ToArray();
        foreach (var absent in absentPhysicalKeys)
        {
            context.RemoveDevice(_pairings[absent].Id);
            _pairings.Remove(absent);
        }

        return groups.Select(g => _pairings[g.Key]).ToArray();
    }

    /// <summary>
    /// Points every endpoint's physical key at this device's canonical key. It then saves when an
    /// entry changed or when the JSON differs from the last save, which also covers changes
    /// Reconcile made earlier and the first call.
    /// </summary>
    public void PersistMapping(BatteryDevice pairing)
    {
        var changed = false;
        foreach (var target in pairing.Endpoints)
        {
            if (!_mappings.TryGetValue(target.PhysicalKey, out var mapped)
                || mapped != pairing.PhysicalKey)
            {
                changed = true;
            }
            _mappings[target.PhysicalKey] = pairing.PhysicalKey;
        }
        var mappingsToSave = JsonSerializer.Serialize(_mappings);
        if (changed || mappingsToSave != _savedMappings)
        {
            _save(mappingsToSave);
            _savedMappings = mappingsToSave;
        }
    }
}

internal sealed class BatteryDevice
{
    public BatteryDevice(string physicalKey)
    {
        PhysicalKey = physicalKey;
        // This Id is only the first value, and Discover may replace it with an ID the context
        // already knows.
        Id = StringTable.DeviceIdPrefix() + physicalKey;
    }

    public string PhysicalKey { get; }

    public string Id { get; private set; }

    public DeviceKey[] Endpoints { get; set; } = [];

    /// <summary>
    /// The device counts as charging if any of its endpoints carries the charging product ID.
    /// </summary>
    public bool Charging => Endpoints.Any(ep => ep.ProductId == KunPengProtocol.ProductIdCharging);

    /// <summary>
    /// Set after the first battery report, and from then on Discover stops trying to adopt another
    /// ID.
    /// </summary>
    public bool Verified { get; private set; }

    public bool Historical { get; private set; }

    private DeviceRegistration BuildState() => new()
    {
        PluginId = StringTable.PluginId(),
        Source = DeviceSource.Betop,
        PhysicalKey = PhysicalKey,
        VendorId = KunPengProtocol.VendorId,
        ProductId = Charging ? KunPengProtocol.ProductIdCharging : KunPengProtocol.ProductIdIdle,
        RouteKey = StringTable.ModelKey(),
        ModelKey = StringTable.ModelKey(),
        RoleKey = StringTable.RoleKey(),
        MatchType = MatchKind.Exact,
        CandidateDeviceId = Id,
        CandidateDisplayName = StringTable.DeviceDisplayName(),
    };

    /// <summary>
    /// Registers the current state and, until a battery level has been reported, asks the context
    /// for an earlier device with this key and role. It adopts that ID only when the name matches
    /// the display name, then registers again so the registration carries the adopted ID.
    /// </summary>
    public void Discover(IBatteryProviderContext context)
    {
        context.RegisterDevice(BuildState());
        if (!Verified
            && context.TryResolveDevice(StringTable.PluginId(), PhysicalKey, StringTable.RoleKey(),
                out var resolvedId, out var resolvedName)
            && resolvedName == StringTable.DeviceDisplayName())
        {
            Id = resolvedId;
            Historical = true;
            context.RegisterDevice(BuildState());
        }
    }

    /// <summary>
    /// Sends the registry update with the confirmed ID before the level itself, then marks the
    /// device verified.
    /// </summary>
    public void ReportBattery(IBatteryProviderContext context, int percentage)
    {
        var state = BuildState();
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = state.PluginId,
            Source = state.Source,
            PhysicalKey = PhysicalKey,
            VendorId = state.VendorId,
            ProductId = state.ProductId,
            RouteKey = state.RouteKey,
            RoleKey = StringTable.RoleKey(),
            ModelKey = StringTable.ModelKey(),
            DisplayName = StringTable.DeviceDisplayName(),
            ConfirmedDeviceId = Id,
        });
        // This call differs from the one in ReportOffline only in the percentage and the second
        // flag.
        context.UpsertDevice(StringTable.DeviceDisplayName(), Id, percentage,
            StringTable.StatusText(), DeviceSource.Betop,
            false, false, false, Charging, false, null);
        Verified = true;
    }

    public void ReportOffline(IBatteryProviderContext context)
    {
        // A new device that has neither reported a level nor adopted an earlier ID gets no offline
        // update.
        if (Verified || Historical)
            context.UpsertDevice(StringTable.DeviceDisplayName(), Id, -1,
                StringTable.StatusText(), DeviceSource.Betop,
                false, true, false, Charging, false, null);
    }
}
