/*
 * Stores the export device selection as JSON in one application setting, and runs every
 * read-modify-write under one lock. Load, Save, SetCustomDevices and MigrateKeys each get the
 * current state from ReadState, change it and write it back. Save and SetCustomDevices always
 * raise Changed, and MigrateKeys raises it only when migration altered something. A change in VIP
 * status reloads the state and then notifies listeners.
 */
using System.Text.Json;
using App.Controls;
using EasyBluetooth.Services;
using Localization;

namespace Core;

public static class ExportSelectionStore
{
    private static readonly object SyncRoot = new();

    public static event Action? Changed;

    static ExportSelectionStore()
    {
        // Subscribed once, when the class is first used. Calling Load lets EnsureProfile fill in
        // the profile for the new VIP state before listeners are told.
        AuthService.VipStateChanged += () =>
        {
            Load();
            Changed?.Invoke();
        };
    }

    public static ExportDeviceSelectionState Load()
    {
        lock (SyncRoot)
        {
            var state = ReadState();
            // State is written back only in custom mode, and only when EnsureProfile returns true,
            // so a plain read does not rewrite the setting.
            if (state.Custom && state.EnsureProfile(
                    AuthService.IsVip,
                    DeviceOrderService.LoadOrder()))
                WriteState(state);

            return state;
        }
    }

    public static void Save(bool enabled, IEnumerable<ExportDeviceChoice> initialOutput)
    {
        lock (SyncRoot)
        {
            var state = ReadState();
            if (enabled)
                state.EnsureProfile(AuthService.IsVip, DeviceOrderService.LoadOrder(), initialOutput);
            // Custom is set after the profile is ensured. Disabling keeps the stored profiles, so
            // enabling again later restores them.
            state.Custom = enabled;
            WriteState(state);
        }
        // Raised after the lock is released, so handlers run without holding SyncRoot.
        Changed?.Invoke();
    }

    public static void SetCustomDevices(IEnumerable<ExportDeviceChoice> choices)
    {
        lock (SyncRoot)
        {
            var state = ReadState();
            state.Custom = true;
            state.SetProfile(AuthService.IsVip, choices);
            WriteState(state);
        }
        Changed?.Invoke();
    }

    public static void MigrateKeys(string primaryKey, IEnumerable<string> legacyKeys)
    {
        bool changed;
        lock (SyncRoot)
        {
            var state = ReadState();
            changed = state.Migrate(primaryKey, legacyKeys);
            if (changed)
                WriteState(state);
        }

        if (changed)
            Changed?.Invoke();
    }

    private static ExportDeviceSelectionState ReadState()
    {
        try
        {
            // A JSON text of null deserializes to null. It is turned into a JsonException so it
            // takes the same fallback as malformed text.
            var state = SelectionJson.DeserializeSelection(AppSettings.ExportDeviceSelectionJson)
                ?? throw new JsonException("json_null");
            // Each stored list is passed back through SetProfile, with false for the free list and
            // true for the VIP list.
            if (state.FreeDevices != null)
                state.SetProfile(false, state.FreeDevices);
            if (state.VipDevices != null)
                state.SetProfile(true, state.VipDevices);
            return state;
        }
        catch (JsonException ex)
        {
            Logger.Warn("导出设备设置 JSON 格式无效: " + ex.Message, "Settings", StringTable.vG(), 80);
            // The fallback is not written here, so the invalid JSON stays in settings until a
            // later write replaces it. Only JsonException is caught, and other exceptions reach
            // the caller.
            return new ExportDeviceSelectionState
            {
                Custom = true,
                FreeDevices = [],
                VipDevices = []
            };
        }
    }

    private static void WriteState(ExportDeviceSelectionState state)
    {
        AppSettings.ExportDeviceSelectionJson = SelectionJson.SerializeSelection(state);
    }
}
