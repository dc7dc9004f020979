using System;
using System.Collections.Generic;
using System.Linq;
using EasyBluetooth.Models;

namespace UsbCapture;

/// <summary>
/// Plugin policy service (DI singleton): the metadata of every registered plugin, the device
/// sources they own, and the 2.4G add-on gate that keeps add-on plugins off until it is bought.
/// </summary>
public sealed class DeviceRegistry2
{
    private readonly object gate = new();
    private readonly Dictionary<string, PluginManifest> plugins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Records a plugin's metadata; a later plugin with the same id replaces the earlier one.
    /// </summary>
    public void AddDevice(PluginManifest metadata)
    {
        if (metadata is null || string.IsNullOrWhiteSpace(metadata.Id))
            return;
        lock (gate)
            plugins[metadata.Id] = metadata;
    }

    /// <summary>
    /// A plugin that needs the 2.4G add-on passes only once the add-on is purchased.
    /// </summary>
    public static bool PassesAddonRequirement(PluginManifest metadata, bool isPurchased)
        => !metadata.IsAddonRequired || isPurchased;

    /// <summary>
    /// Whether a plugin may run: the user's setting must be on and the add-on gate must pass.
    /// </summary>
    public static bool PassesAddonFilter(PluginManifest metadata, bool isPurchased, bool isEnabledSetting)
        => isEnabledSetting && PassesAddonRequirement(metadata, isPurchased);

    /// <summary>
    /// The device source of a plugin: the one its metadata names, else the one its id maps to.
    /// </summary>
    public bool TryGetSource(string pluginId, out DeviceSource source)
    {
        source = DeviceSource.Unknown;
        if (string.IsNullOrWhiteSpace(pluginId))
            return false;
        PluginManifest? metadata;
        lock (gate)
            plugins.TryGetValue(pluginId, out metadata);
        if (metadata != null && metadata.DeviceSource != DeviceSource.Unknown)
        {
            source = metadata.DeviceSource;
            return true;
        }
        return metadata != null && DeviceSourceLookup.TryGetSource(pluginId, out source);
    }

    /// <summary>
    /// True when the source belongs to a plugin that needs the 2.4G add-on.
    /// </summary>
    public bool ContainsSource(DeviceSource source) => SourcesWhere(meta => meta.IsAddonRequired).Contains(source);

    /// <summary>
    /// True when the source belongs to a plugin that reads through the system Bluetooth stack.
    /// </summary>
    public bool ContainsSystemBluetoothSource(DeviceSource source) => BluetoothSources.Contains(source);

    /// <summary>
    /// The sources of the plugins that read through the system Bluetooth stack.
    /// </summary>
    public IReadOnlyCollection<DeviceSource> BluetoothSources => SourcesWhere(meta => meta.RequiresSystemBluetooth);

    /// <summary>
    /// Whether a device's battery is held back: true for an add-on source while the add-on is not
    /// purchased, unless exempt. Restricted sources are collected in seenSources.
    /// </summary>
    public bool ShouldIncludeSource(DeviceSource source, bool isPurchased, bool exempt, ISet<DeviceSource> seenSources)
    {
        if (exempt || isPurchased || !ContainsSource(source))
            return false;
        seenSources?.Add(source);
        return true;
    }

    private HashSet<DeviceSource> SourcesWhere(Func<PluginManifest, bool> predicate)
    {
        var sources = new HashSet<DeviceSource>();
        List<PluginManifest> snapshot;
        lock (gate)
            snapshot = plugins.Values.ToList();
        foreach (var metadata in snapshot.Where(predicate))
        {
            if (TryGetSource(metadata.Id, out var source))
                sources.Add(source);
        }
        return sources;
    }
}
