using System.Text.Json;
using App.Controls;
using App.Interop;
using EasyBluetooth.Services;

namespace Core;

/// <summary>One device action bound to a global hotkey.</summary>
public sealed class DeviceHotkeyBinding
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public string Hotkey { get; set; } = string.Empty;
    public bool Enabled { get; set; }

    public DeviceHotkeyBinding Clone() => (DeviceHotkeyBinding)MemberwiseClone();
}

/// <summary>What a hotkey action did, for the windows that show it.</summary>
public sealed class HotkeyActionEventArgs : EventArgs
{
    public string DeviceKey { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public string? ProfileId { get; set; }
    public int? CurrentStage { get; set; }
    public int? StageCount { get; set; }
    public string DisplayText { get; set; } = string.Empty;
}

/// <summary>An enabled binding of another device or action that already uses a hotkey.</summary>
public sealed record HotkeyConflict(string DeviceKey, string DeviceName, string ActionKey, string Hotkey);

/// <summary>Store names of the device actions' profile files.</summary>
public static class DeviceActionKeys
{
    public const string ViperV4ProProfileSettings = "razer-viper-v4-pro";
}

/// <summary>
/// The hotkey bindings of all devices, kept as a JSON array in
/// AppSettings.DeviceControlHotkeyBindingsJson; one binding per device and action.
/// </summary>
public static class HotkeyBindingStore
{
    private static readonly object Sync = new();

    /// <summary>Copies of the enabled bindings.</summary>
    public static IReadOnlyList<DeviceHotkeyBinding> GetMappings()
    {
        lock (Sync)
        {
            return Load().Where(binding => binding.Enabled).Select(binding => binding.Clone()).ToList();
        }
    }

    /// <summary>
    /// The stored binding of the device and action, or a new disabled one on the default hotkey
    /// (not stored until saved).
    /// </summary>
    public static DeviceHotkeyBinding GetOrCreateBinding(string deviceKey, string actionKey, string deviceName, string defaultHotkey)
    {
        lock (Sync)
        {
            DeviceHotkeyBinding? stored = Load().FirstOrDefault(binding => Matches(binding, deviceKey, actionKey));
            if (stored != null)
            {
                stored.Hotkey = CanonicalizeHotkey(stored.Hotkey, defaultHotkey);
                return stored;
            }
            return new DeviceHotkeyBinding
            {
                DeviceKey = deviceKey,
                DeviceName = deviceName,
                ActionKey = actionKey,
                Hotkey = CanonicalizeHotkey(defaultHotkey, defaultHotkey),
                Enabled = false,
            };
        }
    }

    public static DeviceHotkeyBinding GetBinding(string deviceKey, string actionKey, string deviceName, string defaultHotkey)
        => GetOrCreateBinding(deviceKey, actionKey, deviceName, defaultHotkey);

    /// <summary>Stores the binding in place of the one of the same device and action.</summary>
    public static void Save(DeviceHotkeyBinding binding, string origin)
    {
        lock (Sync)
        {
            List<DeviceHotkeyBinding> bindings = Load();
            bindings.RemoveAll(item => Matches(item, binding.DeviceKey, binding.ActionKey));
            bindings.Add(binding.Clone());
            AppSettings.DeviceControlHotkeyBindingsJson = JsonSerializer.Serialize(bindings);
        }
        Logger.Info($"Hotkey binding saved: {binding.ActionKey} {binding.Hotkey} enabled={binding.Enabled} {origin}");
    }

    public static void SaveBinding(DeviceHotkeyBinding binding, string origin) => Save(binding, origin);

    /// <summary>The hotkey in its one written form; one that does not parse becomes the default.</summary>
    public static string CanonicalizeHotkey(string? hotkey, string defaultHotkey)
    {
        var (key, modifiers) = HotkeyHelper.ParseHotkeyOrDefault(hotkey, defaultHotkey);
        return HotkeyHelper.FormatHotkey(key, modifiers);
    }

    /// <summary>
    /// The first enabled binding of another device or action on the same hotkey, or null.
    /// </summary>
    public static HotkeyConflict? FindConflict(string deviceKey, string actionKey, string hotkey, string defaultHotkey)
    {
        string wanted = CanonicalizeHotkey(hotkey, defaultHotkey);
        lock (Sync)
        {
            DeviceHotkeyBinding? other = Load().FirstOrDefault(binding =>
                binding.Enabled
                && !Matches(binding, deviceKey, actionKey)
                && string.Equals(CanonicalizeHotkey(binding.Hotkey, defaultHotkey), wanted, StringComparison.OrdinalIgnoreCase));
            return other == null ? null : new HotkeyConflict(other.DeviceKey, other.DeviceName, other.ActionKey, wanted);
        }
    }

    private static bool Matches(DeviceHotkeyBinding binding, string deviceKey, string actionKey)
        => string.Equals(binding.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase)
           && string.Equals(binding.ActionKey, actionKey, StringComparison.OrdinalIgnoreCase);

    private static List<DeviceHotkeyBinding> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<List<DeviceHotkeyBinding>>(AppSettings.DeviceControlHotkeyBindingsJson)?
                .Where(binding => binding != null && !string.IsNullOrWhiteSpace(binding.DeviceKey) && !string.IsNullOrWhiteSpace(binding.ActionKey))
                .ToList() ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
