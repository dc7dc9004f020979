/*
 * Registers keyboard hotkeys on a window for each stored device binding that has a matching action
 * handler, and runs that handler when the window receives a hotkey message. RegisterWindow must be
 * called with a non-zero handle before any hotkey can register; Refresh re-reads the bindings and
 * registers them again. HandleHotkeyMessage is meant to be fed window messages; it looks up the
 * hotkey id and starts the handler without awaiting it. Registration state and status text are
 * guarded by one lock, while StatusChanged and ActionExecuted are raised outside it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using App.Controls;
using App.Interop;
using EasyBluetooth.Services;
using Localization2;
using Windows.System;

namespace Core;

public sealed class HotkeyManager : IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Ids are assigned as base plus position in the enabled list; the third enabled binding gets
    /// 0x4342 + 2 = 0x4344.
    /// </summary>
    private const int HotkeyIdBase = 0x4342;

    /// <summary>
    /// Guards the window handle, the registered table, the flags and the status text; events are
    /// raised after release so subscriber code never runs under the lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps each registered id to a clone of the binding as it was registered.
    /// </summary>
    private readonly Dictionary<int, DeviceHotkeyBinding> _registered = [];
    private readonly IReadOnlyDictionary<string, HotkeyActionBase> _handlersByActionKey;

    private nint _hotkeyWindowHandle;
    private bool _isHotkeyRegistered;
    private bool _isDisposed;
    /// <summary>
    /// A 0/1 flag changed with Interlocked so at most one hotkey action runs at a time.
    /// </summary>
    private int _isExecutingHotkeyAction;
    private string _statusText = Localize(LocalizedResourceKeys.DeviceActionHotkeysDisabled);

    public event EventHandler? StatusChanged;
    public event EventHandler<HotkeyActionEventArgs?>? ActionExecuted;

    public HotkeyManager(IEnumerable<HotkeyActionBase> handlers)
    {
        // Handlers with a blank ActionKey are dropped; keys differing only in case collapse to the
        // first handler, so "Mute" and "mute" resolve to whichever came first.
        _handlersByActionKey = handlers
            .Where(handler => !string.IsNullOrWhiteSpace(handler.ActionKey))
            .GroupBy(handler => handler.ActionKey, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    public string StatusText
    {
        get
        {
            lock (_sync)
            {
                return _statusText;
            }
        }
    }

    public void RegisterWindow(nint hotkeyWindowHandle)
    {
        bool statusChanged;

        lock (_sync)
        {
            ThrowIfDisposed();
            // Old hotkeys must be removed while the previous handle is still stored, because
            // unregistering uses the current handle.
            UnregisterHotkeysNoLock();
            _hotkeyWindowHandle = hotkeyWindowHandle;
            statusChanged = ApplyPreferencesNoLock();
        }

        RaiseStatusChanged(statusChanged);
    }

    public void Refresh()
    {
        bool statusChanged;

        lock (_sync)
        {
            ThrowIfDisposed();
            statusChanged = ApplyPreferencesNoLock();
        }

        RaiseStatusChanged(statusChanged);
    }

    public bool HandleHotkeyMessage(int messageId, nint wParam)
    {
        if (messageId != WmHotkey)
        {
            return false;
        }

        DeviceHotkeyBinding? mapping;
        HotkeyActionBase? handler;

        lock (_sync)
        {
            // For hotkey messages wParam carries the id passed at registration; ids not in the
            // table, such as ones cleared by a refresh, return false.
            _registered.TryGetValue(wParam.ToInt32(), out mapping);
            handler = mapping is null ? null : ResolveHandler(mapping.ActionKey);
        }

        if (mapping is null || handler is null)
        {
            return false;
        }

        // Started without awaiting; ExecuteMappingAsync catches its own exceptions, so the
        // discarded task does not fault silently.
        _ = ExecuteMappingAsync(mapping, handler);
        return true;
    }

    public string GetActionDisplayName(string actionKey)
    {
        return ResolveHandler(actionKey)?.ActionDisplayName ?? actionKey;
    }

    public void Dispose()
    {
        bool statusChanged;

        lock (_sync)
        {
            // A second Dispose returns early without touching state or raising events.
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            UnregisterHotkeysNoLock();
            statusChanged = UpdateStatusNoLock(Localize(LocalizedResourceKeys.DeviceActionHotkeysDisabled));
        }

        RaiseStatusChanged(statusChanged);
    }

    private bool ApplyPreferencesNoLock()
    {
        UnregisterHotkeysNoLock();

        // Bindings whose ActionKey has no handler are skipped silently and never counted.
        List<(DeviceHotkeyBinding Mapping, HotkeyActionBase Handler)> enabledMappings =
        [
            .. HotkeyBindingStore.GetMappings()
                .Select(GetMappingEntry)
                .Where(item => item.Handler is not null)
                .Select(item => (item.Mapping, item.Handler!))
        ];

        if (enabledMappings.Count == 0)
        {
            return UpdateStatusNoLock(Localize(LocalizedResourceKeys.DeviceActionHotkeysDisabled));
        }

        // Checked after the empty case, so having no bindings reports "disabled" even when no
        // window exists yet.
        if (_hotkeyWindowHandle == nint.Zero)
        {
            return UpdateStatusNoLock(Localize(LocalizedResourceKeys.DeviceActionHotkeysUnavailable));
        }

        List<string> activeMappings = [];
        for (var index = 0; index < enabledMappings.Count; index++)
        {
            DeviceHotkeyBinding mapping = enabledMappings[index].Mapping;
            HotkeyActionBase handler = enabledMappings[index].Handler;

            (VirtualKey key, VirtualKeyModifiers modifiers) = HotkeyHelper.ParseHotkeyOrDefault(
                mapping.Hotkey,
                handler.DefaultHotkey);

            string normalizedHotkey = HotkeyHelper.FormatHotkey(key, modifiers);
            uint registerModifiers = HotkeyHelper.ToModifierFlags(modifiers, true);
            int id = HotkeyIdBase + index;

            // Registration is all-or-nothing: one failure logs the Win32 error, removes the
            // hotkeys already registered in this pass and reports the failing device and hotkey.
            if (!DpiHelper.Register(_hotkeyWindowHandle, id, registerModifiers, (uint)key))
            {
                var errorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                var hotkeyText = FormatMappingForStatus(mapping, handler, normalizedHotkey);
                Logger.LogWarning(
                    $"{LocalizedResourceKeys.DeviceActionHotkeysRegistrationFailedLogPrefix}{hotkeyText}{LocalizedResourceKeys.DeviceActionHotkeysRegistrationFailedLogMiddle}{errorMessage}");

                // If the first binding fails, _isHotkeyRegistered is still false, so this only
                // clears the table.
                UnregisterHotkeysNoLock();

                return UpdateStatusNoLock(string.Format(
                    Localize(LocalizedResourceKeys.DeviceActionHotkeysRegistrationFailedStatus),
                    mapping.DeviceName,
                    normalizedHotkey));
            }

            _isHotkeyRegistered = true;
            // The normalized text is written back to the binding from the store; the stored clone
            // keeps later changes to that object out of the registered table.
            mapping.Hotkey = normalizedHotkey;
            _registered[id] = mapping.Clone();
            activeMappings.Add(FormatMappingForStatus(mapping, handler, normalizedHotkey));
        }

        return UpdateStatusNoLock(string.Format(
            Localize(LocalizedResourceKeys.DeviceActionHotkeysReadyStatus),
            string.Join(LocalizedResourceKeys.DeviceActionHotkeysReadyJoin, activeMappings)));
    }

    private void UnregisterHotkeysNoLock()
    {
        // Without registrations or a window there is nothing to unregister, but the table is still
        // cleared.
        if (!_isHotkeyRegistered || _hotkeyWindowHandle == nint.Zero)
        {
            _isHotkeyRegistered = false;
            _registered.Clear();
            return;
        }

        try
        {
            // An exception stops this loop and is logged; the finally block still clears state, so
            // remaining ids are forgotten either way.
            foreach (var id in _registered.Keys.ToArray())
            {
                DpiHelper.Unregister(_hotkeyWindowHandle, id);
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(LocalizedResourceKeys.DeviceActionHotkeysUnregisterFailedLogPrefix + ex.Message);
        }
        finally
        {
            _isHotkeyRegistered = false;
            _registered.Clear();
        }
    }

    private async Task ExecuteMappingAsync(
        DeviceHotkeyBinding mapping,
        HotkeyActionBase handler)
    {
        // Exchange returns the previous value; a 1 means another action is running, so this press
        // is logged and dropped, not queued.
        if (Interlocked.Exchange(ref _isExecutingHotkeyAction, 1) == 1)
        {
            Logger.LogInfo(
                $"{LocalizedResourceKeys.DeviceActionHotkeysRepeatSkippedLogPrefix}{mapping.ActionKey}{LocalizedResourceKeys.DeviceActionHotkeysRepeatSkippedLogMiddle}{mapping.DeviceName}");
            return;
        }

        try
        {
            // The handler gets a clone so it cannot alter the registered binding, and it has no
            // cancellation. Because of ConfigureAwait(false), ActionExecuted may be raised on a
            // pool thread.
            HotkeyActionEventArgs? result = await handler.ExecuteAsync(mapping.Clone(), CancellationToken.None).ConfigureAwait(false);
            if (result is not null)
            {
                ActionExecuted?.Invoke(this, result);
            }
        }
        catch (Exception ex)
        {
            // A failed action replaces the status text with the exception message until the next
            // status update.
            bool statusChanged;
            lock (_sync)
            {
                statusChanged = UpdateStatusNoLock(
                    $"{Localize(LocalizedResourceKeys.DeviceActionHotkeysExecutionFailedStatusPrefix)}{ex.Message}");
            }

            RaiseStatusChanged(statusChanged);
            Logger.LogWarning(
                $"{LocalizedResourceKeys.DeviceActionHotkeysExecutionFailedLogPrefix}{mapping.ActionKey}{LocalizedResourceKeys.DeviceActionHotkeysExecutionFailedLogMiddle}{mapping.DeviceName}{LocalizedResourceKeys.DeviceActionHotkeysExecutionFailedLogSeparator}{ex.Message}");
        }
        finally
        {
            // Reset in finally so a failing action does not block later presses.
            Interlocked.Exchange(ref _isExecutingHotkeyAction, 0);
        }
    }

    private HotkeyActionBase? ResolveHandler(string actionKey)
    {
        return _handlersByActionKey.TryGetValue(actionKey, out HotkeyActionBase? handler)
            ? handler
            : null;
    }

    private (DeviceHotkeyBinding Mapping, HotkeyActionBase? Handler) GetMappingEntry(DeviceHotkeyBinding mapping)
    {
        return (mapping, ResolveHandler(mapping.ActionKey));
    }

    private static string FormatMappingForStatus(
        DeviceHotkeyBinding mapping,
        HotkeyActionBase handler,
        string normalizedHotkey)
    {
        // The handler's display name is treated as a key and localized again before formatting.
        return string.Format(
            Localize(LocalizedResourceKeys.DeviceActionHotkeysActivePairFormat),
            mapping.DeviceName,
            Localize(handler.ActionDisplayName),
            normalizedHotkey);
    }

    /// <summary>
    /// Returns whether the text actually changed, so setting the same status raises no
    /// StatusChanged event.
    /// </summary>
    private bool UpdateStatusNoLock(string statusText)
    {
        if (string.Equals(_statusText, statusText, StringComparison.Ordinal))
        {
            return false;
        }

        _statusText = statusText;
        return true;
    }

    private void RaiseStatusChanged(bool statusChanged)
    {
        if (statusChanged)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static string Localize(string key)
    {
        return Localizer.Localize(key);
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(HotkeyManager));
        }
    }
}
