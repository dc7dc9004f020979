/*
 * Keeps the monitor's per-device state in step with plugin battery reports and with the device
 * registry. Registrations and confirmed updates go into deviceRegistry, and the promotions and
 * change sets it returns become UI work. That work is queued on the main window's dispatcher, or
 * run inline when no dispatcher exists. Battery reports are merged into deviceStates by key
 * (device id, else name), then sent as snapshots to MainWindowViewModel and, for sources outside
 * pluginPolicies, to battery history. Legacy three-part reports are debounced per key through
 * pendingBatteries. Helpers prune entries, wake the polling loops through three semaphores, run
 * idle-gated refreshes and shut everything down in a fixed order.
 */
using App.Aula.HidTransport;
using App.Controls;
using BatteryProtocol;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth.ViewModels;
using Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;
using Radio = Windows.Devices.Radios.Radio;

namespace BatteryMonitoring
{
    public sealed partial class BatteryMonitor : IBatteryProviderContext, IDisposable
    {
        /// <summary>
        /// Null registrations are ignored. Any exception from the registry is logged as a warning
        /// and swallowed, so a failing claim never reaches the caller.
        /// </summary>
        public void RegisterDevice(DeviceRegistration registration)
        {
            if (registration is null)
            {
                return;
            }

            try
            {
                deviceRegistry.ApplyClaim(registration);
                // This log only runs after ApplyClaim returns, so a failed claim produces only the
                // warning in the catch block.
                Logger.Info(
                    $"{StringTable.bIP()}{registration.PluginId}{StringTable.aKD()}{registration.PhysicalKey}"
                    + $"{StringTable.aWd()}{registration.VendorId.ToString(StringTable.hW())}"
                    + $"{StringTable.aWE()}{registration.ProductId.ToString(StringTable.hW())}"
                    + $"{StringTable.akS()}{registration.EffectiveRouteKey}{StringTable.aKa()}{registration.EffectiveRoleKey}"
                    + $"{StringTable.bIp()}{registration.MatchType}{StringTable.Kp()}{registration.ModelKey ?? StringTable.uw()}",
                    StringTable.bIQ(),
                    StringTable.bIG(),
                    1530);
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.bIq() + ex.Message, StringTable.bIQ(), StringTable.bIG(), 1535);
            }
        }

        /// <summary>
        /// Confirms an update against the registry at the current UTC time, then applies each
        /// returned promotion in order. A throw at any point stops the remaining promotions and is
        /// logged.
        /// </summary>
        public void ApplyRegistry(BatteryUpdate update)
        {
            if (update is null)
            {
                return;
            }

            try
            {
                IReadOnlyList<BatteryPromotion> promotions = deviceRegistry.ConfirmRecord(update, DateTimeOffset.UtcNow);
                Logger.Info(
                    $"{StringTable.bIR()}{update.PluginId}{StringTable.aKD()}{update.PhysicalKey}{StringTable.aKa()}{update.EffectiveRoleKey}"
                    + $"{StringTable.Kp()}{update.ModelKey}{StringTable.HK()}{update.ConfirmedDeviceId}",
                    StringTable.bIr(),
                    StringTable.bIG(),
                    1549);
                foreach (BatteryPromotion promotion in promotions)
                {
                    Logger.Info(
                        $"{StringTable.bIS()}{promotion.OldDeviceId}{StringTable.bIs()}{promotion.ConfirmedDeviceId}{StringTable.oE()}{promotion.Source}",
                        StringTable.bIr(),
                        StringTable.bIG(),
                        1553);
                    // Each promotion either retires a device or rewrites its status under the
                    // confirmed id, as decided in ApplyPromotion.
                    ApplyPromotion(promotion);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.bIT() + ex.Message, StringTable.bIr(), StringTable.bIG(), 1560);
            }
        }

        public bool IsSupported(string pluginId, string physicalKey, string modelKey)
        {
            // Straight pass-through to the registry with no argument checks in this method.
            return deviceRegistry.HasMatchingRecord(pluginId, physicalKey, modelKey);
        }

        public bool TryResolveDevice(string pluginId, string physicalKey, string modelKey, out string confirmedDeviceId, out string displayName)
        {
            // Both out values start empty, so every false return, including blank keys and
            // exceptions, leaves the caller with empty strings rather than nulls.
            confirmedDeviceId = string.Empty;
            displayName = string.Empty;
            // Only plugin id and physical key are required; modelKey may be null or blank and is
            // passed on unchanged.
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(physicalKey))
            {
                return false;
            }

            try
            {
                // A true result that carries a null entry is still treated as unresolved.
                if (!deviceRegistry.TryResolveEntry(pluginId, physicalKey, modelKey, out ResolvedDevice resolved) || resolved is null)
                {
                    return false;
                }

                confirmedDeviceId = resolved.ConfirmedDeviceId;
                displayName = resolved.DisplayName;
                return true;
            }
            catch
            {
                // Any registry failure is reported as not resolved, without logging.
                return false;
            }
        }

        private void ApplyPromotion(BatteryPromotion promotion)
        {
            // A retirement takes precedence: when one is present, the promotion's old and
            // confirmed ids are not used for a status update.
            DeviceRetirement retirement = promotion.Retirement;
            if (retirement is not null)
            {
                RetireDevice(retirement, StringTable.bIt());
                return;
            }

            UpdateDeviceStatus(promotion.OldDeviceId, promotion.ConfirmedDeviceId, promotion.Source, promotion.DisplayName);
        }

        private void RetireDevice(DeviceRetirement retirement, string reason)
        {
            // Packs the retirement, reason and view model into a handler. The handler runs on the
            // UI thread when the main window has a dispatcher, otherwise synchronously on the
            // calling thread.
            var handler = new DeviceScanHandler();
            handler.Owner = this;
            handler.Device = retirement;
            handler.Label = reason;
            // GetService returns null when the view model is not registered, and the handler
            // receives that null as is.
            handler.ViewModel = Services.GetService<MainWindowViewModel>();
            DispatcherQueue queue = EasyBluetooth.App.MainWindow?.DispatcherQueue;
            if (queue != null)
            {
                queue.TryEnqueue(handler.Execute);
                return;
            }

            handler.Execute();
        }

        private void SyncIdentityChanges(string reason)
        {
            try
            {
                // Drains the registry's pending change set: removals are retired first, then
                // upserts are handled. One exception aborts the rest of both loops and is logged
                // once.
                DeviceChangeSet changes = deviceRegistry.CollectChanges();
                foreach (DeviceRetirement removal in changes.Removals)
                {
                    RetireDevice(removal, reason);
                }

                foreach (DeviceDescriptor2 upsert in changes.Upserts)
                {
                    var change = new ChangeContext();
                    change.Owner = this;
                    change.Device = upsert;
                    // The discovery log is handed to the registry as a callback rather than called
                    // here, so the registry decides whether it runs for this descriptor.
                    deviceRegistry.TryInvokeIfCurrent(change.Device, change.LogDiscovery);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.bIU() + ex.Message, StringTable.bIu(), StringTable.bIG(), 1635);
            }
        }

        private bool TryGetPluginIdForSource(DeviceSource source, out string pluginId)
        {
            // The plugin named by lastStatus wins when its source matches. Otherwise the first
            // plugin flagged Is24GPlugin, in plugins order, whose source matches is used. Example:
            // lastStatus maps to BitDo and source is BitDo, so that id is returned without
            // scanning plugins.
            if (!string.IsNullOrWhiteSpace(lastStatus) && TryGetPluginSource(lastStatus, out DeviceSource lastSource) && lastSource == source)
            {
                pluginId = lastStatus;
                return true;
            }

            foreach (PluginBase plugin in plugins)
            {
                if (plugin.Metadata.Is24GPlugin && TryGetPluginSource(plugin.Metadata.Id, out DeviceSource pluginSource) && pluginSource == source)
                {
                    pluginId = plugin.Metadata.Id;
                    return true;
                }
            }

            pluginId = string.Empty;
            return false;
        }

        public void UpsertDevice(
            string name,
            string deviceId,
            int battery,
            string connectionStatus,
            DeviceSource source,
            bool isCached = false,
            bool isSuppressed = false,
            bool isExplicit = false,
            bool isCharging = false,
            bool isActive = false,
            DateTimeOffset? observedAt = default)
        {
            // Single-battery entry point. Reports are dropped when Bluetooth ownership rejects the
            // id for this source or when the name is empty. Otherwise they go through the registry
            // when a plugin owns the source, or are applied directly.
            var context = new BatteryUpdateContext();
            context.Owner = this;
            context.Source = source;
            context.Battery = battery;
            context.IsCached = isCached;
            context.Name = name;
            context.DeviceId = deviceId;
            context.IsSuppressed = isSuppressed;
            context.IsActive = isActive;
            context.Timestamp = observedAt;
            context.IsCharging = isCharging;
            context.ConnectionStatus = connectionStatus;
            context.IsExplicit = isExplicit;
            // Ownership is checked before the revision is read, so rejected reports never capture
            // a PauseVersion.
            if (!IsSnapshotMapCompatible(context.DeviceId, context.Source))
            {
                return;
            }

            // Captures the device's highest ownership revision at report time and keeps it on the
            // context for when the update is applied.
            context.PauseVersion = bluetoothOwnership.GetMaxRevision(context.DeviceId);
            if (string.IsNullOrEmpty(context.Name))
            {
                Logger.Warn($"{StringTable.bIV()}{context.DeviceId}{StringTable.bIv()}{context.Source}", StringTable.bIW(), StringTable.bIG(), 1676);
                return;
            }

            // The registry path needs a non-blank id and a plugin that owns the source. For BitDo
            // it also needs an id that BitDoBatteryProvider.MatchesDeviceName does not match;
            // matching BitDo ids fall through to the direct apply.
            if (!string.IsNullOrWhiteSpace(context.DeviceId)
                && (context.Source != DeviceSource.BitDo || !BitDoBatteryProvider.MatchesDeviceName(context.DeviceId))
                && TryGetPluginIdForSource(context.Source, out string pluginId))
            {
                try
                {
                    // The registry calls context.Apply itself. The scanning argument is true only
                    // while connectionMode is Scanning.
                    deviceRegistry.Register(
                        pluginId,
                        context.Source,
                        context.Name,
                        context.DeviceId,
                        context.Battery,
                        context.IsCached,
                        context.IsSuppressed,
                        context.IsActive,
                        connectionMode == ConnectionMode.Scanning,
                        DateTimeOffset.UtcNow,
                        context.Apply);
                }
                catch (Exception ex)
                {
                    Logger.Warn(StringTable.bIw() + context.DeviceId + StringTable.Pz() + ex.Message, StringTable.bIW(), StringTable.bIG(), 1692);
                }

                // Returns even when Register threw, so a registry failure never falls back to the
                // direct apply below.
                return;
            }

            // Direct path: applies the update with no registry result.
            context.Apply(null);
        }

        private bool IsSnapshotMapCompatible(string deviceId, DeviceSource source)
        {
            // Asks the ownership tracker whether this source may publish for the id, and tells it
            // whether the source is one of the policy's system Bluetooth sources.
            return bluetoothOwnership.IsAvailable(deviceId, source, pluginPolicies.ContainsSystemBluetoothSource(source));
        }

        private void LogForSource(DeviceSource source, string message)
        {
            // Sources listed in pluginPolicies log at warning level; all others log at info.
            if (pluginPolicies.ContainsSource(source))
            {
                Logger.Warn(message, StringTable.bIX(), StringTable.bIG(), 1795);
                return;
            }

            Logger.Info(message, StringTable.bIX(), StringTable.bIG(), 1796);
        }

        private static bool MatchesSpecialMarker(string value)
        {
            // Case-insensitive check for either of two markers. Null or whitespace input never
            // matches.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.Contains(StringTable.bIx(), StringComparison.OrdinalIgnoreCase)
                || value.Contains(StringTable.bIY(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 主插件管线所需的上下文服务。
        /// </summary>
        public IServiceProvider Services => EasyBluetooth.App.Current.Services;

        /// <summary>
        /// 插件电量快照写入设备状态后更新 UI。
        /// </summary>
        public void ApplyBatteryReport(
            string name,
            string deviceId,
            DeviceSource source,
            int left,
            int right,
            int casePower,
            string connectionStatus,
            bool isCharging)
        {
            // Ownership is checked here and again inside DispatchNormalizedSnapshot; deviceStates
            // is written only when this first check passes.
            if (!IsSnapshotMapCompatible(deviceId, source))
            {
                return;
            }

            if (string.IsNullOrEmpty(name))
            {
                Logger.Warn($"{StringTable.bIy()}{source}{StringTable.bIZ()}{deviceId}{StringTable.aJd()}", StringTable.bIz(), StringTable.bIG(), 1821);
                return;
            }

            // State is merged into deviceStates first, then the snapshot is pushed to the UI and
            // to history.
            UpsertBatteryEntry(name, deviceId, source, left, right, casePower, connectionStatus, isCharging);
            DispatchNormalizedSnapshot(name, deviceId, source, left, right, casePower, connectionStatus, isCharging);
        }

        /// <summary>
        /// 直接更新 AirPods 类型设备（左/右/充电盒三路电量）。
        /// 包含防抖动逻辑：刷新间隔内的重复事件只推送首次。
        /// </summary>
        public void ApplyLegacyReport(
            string name,
            string deviceId,
            int left,
            int right,
            int caseBat,
            string connectionStatus,
            bool isCharging)
        {
            // Unlike ApplyBatteryReport, this path writes state without checking Bluetooth
            // ownership first; only the dispatch below checks it.
            if (string.IsNullOrEmpty(name))
            {
                Logger.Warn(StringTable.biA() + deviceId + StringTable.aJd(), StringTable.bia(), StringTable.bIG(), 1838);
                return;
            }

            // The entry is merged on every call; only the UI dispatch below is debounced.
            UpsertBatteryEntry(name, deviceId, DeviceSource.AirPods, left, right, caseBat, connectionStatus, isCharging);
            // Pending state is keyed by device id, falling back to the name only when the id is
            // null. An empty id string is still used as a key.
            string pendingKey = deviceId ?? name;
            var state = pendingBatteries.GetOrAdd(pendingKey, _ => new PendingBatteryState());
            DateTimeOffset now = DateTimeOffset.UtcNow;
            bool shouldDispatch;
            (string Name, string DeviceId, int LeftBattery, int RightBattery, int CaseBattery, string ConnectionStatus, bool IsCharging) initialSnapshot;
            // All pending fields are written and the dispatch decision is made under the per-key
            // gate, so concurrent reports for one key cannot interleave their values.
            lock (state.Gate)
            {
                state.PendingName = name;
                state.PendingDeviceId = deviceId;
                state.PendingLeftBattery = left;
                state.PendingRightBattery = right;
                state.PendingCaseBattery = caseBat;
                state.PendingConnectionStatus = connectionStatus;
                state.PendingIsCharging = isCharging;
                state.LastSeenUtc = now;

                // MinValue marks a key that has never been pushed. Example: with RefreshInterval
                // at 5 s and a last push at 10:00:00, a report at 10:00:03 only stores pending
                // values, while one at 10:00:05 dispatches and moves LastPushedUtc.
                bool firstDispatch = state.LastPushedUtc == DateTimeOffset.MinValue;
                bool debounceElapsed = now - state.LastPushedUtc >= RefreshInterval;
                shouldDispatch = firstDispatch || debounceElapsed;
                if (shouldDispatch)
                {
                    state.LastPushedUtc = now;
                    // The values are copied inside the lock, so the dispatch outside it uses one
                    // consistent set even if another report overwrites the pending fields.
                    initialSnapshot = (
                        state.PendingName,
                        state.PendingDeviceId,
                        state.PendingLeftBattery,
                        state.PendingRightBattery,
                        state.PendingCaseBattery,
                        state.PendingConnectionStatus,
                        state.PendingIsCharging);
                }
                else
                {
                    initialSnapshot = default;
                }
            }

            if (!shouldDispatch)
            {
                return;
            }

            Logger.Info(
                $"{StringTable.biB()}{initialSnapshot.Name}{StringTable.Lq()}{initialSnapshot.DeviceId}{StringTable.bib()}{initialSnapshot.LeftBattery}"
                + $"{StringTable.aIl()}{initialSnapshot.RightBattery}{StringTable.aIM()}{initialSnapshot.CaseBattery}",
                StringTable.bia(),
                StringTable.bIG(),
                1892);
            // Dispatch runs outside the lock, so UI and history work never holds the gate.
            DispatchNormalizedSnapshot(
                initialSnapshot.Name,
                initialSnapshot.DeviceId,
                DeviceSource.AirPods,
                initialSnapshot.LeftBattery,
                initialSnapshot.RightBattery,
                initialSnapshot.CaseBattery,
                initialSnapshot.ConnectionStatus,
                initialSnapshot.IsCharging);
        }

        private void DispatchNormalizedSnapshot(string name, string deviceId, DeviceSource source, int left, int right, int casePower, string connectionStatus, bool isCharging)
        {
            // Rechecks ownership, captures the max revision, then applies the snapshot to the view
            // model. It is queued to the UI thread when both dispatcher and view model exist,
            // called inline when only the view model exists, and skipped when the view model is
            // null. In all three cases a history sample is taken when a battery value exists and
            // the source is not in pluginPolicies.
            var context = new BatteryContext();
            context.monitor = this;
            context.deviceId = deviceId;
            context.source = source;
            context.deviceName = name;
            context.leftBattery = left;
            context.rightBattery = right;
            context.caseBattery = casePower;
            context.connectionStatus = connectionStatus;
            context.isCharging = isCharging;
            if (!IsSnapshotMapCompatible(context.deviceId, context.source))
            {
                return;
            }

            context.version = bluetoothOwnership.GetMaxRevision(context.deviceId);
            try
            {
                context.viewModel = Services.GetService<MainWindowViewModel>();
                var queue = EasyBluetooth.App.MainWindow?.DispatcherQueue;

                if (queue != null && context.viewModel != null)
                {
                    queue.TryEnqueue(context.ApplyUpdate);
                }
                else if (context.viewModel != null)
                {
                    // 无 Dispatcher 时同步调用
                    if (context.source == DeviceSource.AirPods)
                    {
                        // AirPods uses the three-part update; every other source uses the
                        // multi-battery update.
                        context.viewModel.UpdateAirPodsBattery(context.deviceName, context.deviceId, context.leftBattery, context.rightBattery, context.caseBattery, context.connectionStatus, context.isCharging);
                    }
                    else
                    {
                        context.viewModel.UpdateMultiBatteryDevice(context.deviceName, context.deviceId, context.source, context.leftBattery, context.rightBattery, context.caseBattery, context.connectionStatus, context.isCharging);
                    }
                }

                // Example: left 80 and right 65 give 65; left -1 and right 70 give 70; both
                // negative give -1, and no sample is recorded.
                int representativeBattery = GetRepresentativeBattery(context.leftBattery, context.rightBattery);
                if (representativeBattery >= 0 && !pluginPolicies.ContainsSource(context.source))
                {
                    // The returned task is not awaited; this method continues without waiting for
                    // the write.
                    batteryHistory.RecordSampleAsync(context.deviceName, context.deviceId, representativeBattery, context.connectionStatus);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(StringTable.biC() + ex.Message, StringTable.bic(), StringTable.bIG(), 1967);
            }
        }

        private static int GetRepresentativeBattery(int left, int right)
        {
            // Negative values mean no reading and are skipped. The lower of the remaining readings
            // is returned, or -1 when neither side has one. The case battery never takes part.
            var candidates = new List<int>();
            if (left >= 0)
            {
                candidates.Add(left);
            }

            if (right >= 0)
            {
                candidates.Add(right);
            }

            return candidates.Count == 0 ? -1 : candidates.Min();
        }

        public UnifiedApiStatusPayload BuildUnifiedApiStatusPayload(int lookbackMinutes)
            => Services.GetRequiredService<UnifiedApiSnapshotBuilder>().BuildStatusPayload(lookbackMinutes);

        private static string? GetExplicitTrayDeviceAlias(DeviceEntry device)
        {
            // Returns a user alias only when one is stored under the entry's config key and it
            // differs, by ordinal comparison, from the entry name; otherwise null.
            if (string.IsNullOrWhiteSpace(device.UserConfigKey))
            {
                return null;
            }

            var alias = AppSettings.GetCustomDeviceName(device.UserConfigKey);
            if (string.IsNullOrWhiteSpace(alias) || string.Equals(alias, device.Name, StringComparison.Ordinal))
            {
                return null;
            }

            return alias;
        }

        private static bool IsSelectedTrayDevice(DeviceEntry device)
        {
            // True only in FixedDevice tray mode, when the stored selection matches either the
            // config key or the entry key, ignoring case. A blank selection matches nothing.
            if (AppSettings.TrayDisplayMode != TrayDisplayMode.FixedDevice || string.IsNullOrWhiteSpace(device.UserConfigKey))
            {
                return false;
            }

            var selectedId = AppSettings.TraySelectedDeviceId ?? string.Empty;
            return !string.IsNullOrWhiteSpace(selectedId)
                && (string.Equals(device.UserConfigKey, selectedId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(device.Key, selectedId, StringComparison.OrdinalIgnoreCase));
        }

        private static string GetTrayDeviceIconKey(DeviceEntry device)
        {
            // A user-chosen icon, looked up by config key, is passed to type resolution together
            // with name, key and source. The resolved type is returned as its unified API value.
            DeviceIconModel? iconProfile = null;
            if (!string.IsNullOrWhiteSpace(device.UserConfigKey))
            {
                iconProfile = AppSettings.GetDeviceIcon(device.UserConfigKey);
            }

            return DeviceTypeResolver
                .ResolveDeviceType(device.Name, device.Key, device.Source, iconProfile)
                .ToUnifiedApiValue();
        }

        private void ApplyStickyUpdate(
            string name,
            string deviceId,
            int battery,
            string? connectionStatus,
            DeviceSource source,
            bool isBatteryUnsupported,
            bool isCharging,
            bool isSleeping,
            bool preserveBattery,
            bool hasBatterySample,
            DateTimeOffset observedAt)
        {
            // Builds a snapshot for a single-battery device and stores it under its resolved key.
            // A new key gets ToDeviceEntry; an existing entry is combined through MergeWith.
            var builder = new SnapshotBuilder();
            builder.id = deviceId;
            builder.name = name;
            builder.source = source;
            builder.isCharging = isCharging;
            builder.isSleeping = isSleeping;
            builder.isBatteryUnsupported = isBatteryUnsupported;
            builder.preserveBattery = preserveBattery;
            builder.key = ResolveEntryKey(builder.name, builder.id);
            builder.userConfigKey = DeviceNameResolver.BuildDeviceKey(builder.name, builder.id, builder.source);
            builder.status = connectionStatus ?? string.Empty;
            // A negative battery becomes null, meaning no reading; other values are clamped to
            // 0..100, so 130 becomes 100.
            builder.battery = ClampBattery(battery);
            // The timestamp is set only when the caller marks the value as a real sample.
            builder.batteryLastUpdatedUtc = hasBatterySample ? observedAt : null;
            deviceStates.AddOrUpdate(builder.key, builder.ToDeviceEntry, builder.MergeWith);
        }

        private void UpsertBatteryEntry(string name, string deviceId, DeviceSource source, int left, int right, int casePower, string connectionStatus, bool isCharging)
        {
            // Merges a three-part report. Example: left 90, right -1, case 40 stores left 90,
            // right null, case 40, an overall 90 and a fresh timestamp. All three negative leave
            // battery null with no timestamp.
            var builder = new BatteryMergeBuilder();
            builder.id = deviceId;
            builder.name = name;
            builder.source = source;
            builder.isCharging = isCharging;
            // The raw values keep -1, so the overall battery is derived from unclamped inputs and
            // only clamped afterwards.
            builder.leftOffset = left;
            builder.rightOffset = right;
            builder.caseOffset = casePower;
            builder.key = ResolveEntryKey(builder.name, builder.id);
            builder.userConfigKey = DeviceNameResolver.BuildDeviceKey(builder.name, builder.id, builder.source);
            builder.status = connectionStatus ?? string.Empty;
            builder.leftBattery = ClampBattery(builder.leftOffset);
            builder.rightBattery = ClampBattery(builder.rightOffset);
            builder.caseBattery = ClampBattery(builder.caseOffset);
            builder.battery = ClampBattery(GetRepresentativeBattery(builder.leftOffset, builder.rightOffset));
            builder.batteryLastUpdatedUtc = builder.battery.HasValue ? DateTimeOffset.UtcNow : null;
            deviceStates.AddOrUpdate(builder.key, builder.ToDeviceEntry, builder.MergeWith);
        }

        private void RemoveDeviceEntry(string key)
        {
            // Blank keys are ignored, and a missing key is a no-op.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            deviceStates.TryRemove(key, out _);
        }

        private void MigrateDeviceEntry(string oldKey, string newKey, DeviceSource source)
        {
            // Moves an entry to a new key and rebuilds its identity (config key, hashed id,
            // source). If newKey is already taken, the old entry is still removed and the existing
            // one at newKey is kept.
            if (!deviceStates.TryRemove(oldKey, out DeviceEntry entry))
            {
                return;
            }

            if (deviceStates.ContainsKey(newKey))
            {
                return;
            }

            string userConfigKey = DeviceNameResolver.BuildDeviceKey(entry.Name, newKey, source);
            // The hashed id is the 12-character form from HashDeviceId.
            entry.SetIdentity(newKey, userConfigKey, HashDeviceId(newKey), source);
            deviceStates.TryAdd(newKey, entry);
        }

        private void RemoveEntriesBySource(DeviceSource source)
        {
            // Removes every entry whose source equals the given one.
            foreach (KeyValuePair<string, DeviceEntry> pair in deviceStates)
            {
                if (pair.Value.Source == source)
                {
                    deviceStates.TryRemove(pair.Key, out _);
                }
            }
        }

        public void SignalAllLoops()
        {
            // Wakes the connect, battery and device loops by releasing one count on each
            // semaphore. A semaphore already at its maximum is left as is. The IsPaused value is
            // read and discarded.
            _ = idlePolicy.IsPaused;
            TryRelease(connectSignal);
            TryRelease(batterySemaphore);
            TryRelease(deviceSemaphore);
        }

        private static void TryRelease(SemaphoreSlim semaphore)
        {
            // SemaphoreFullException is swallowed, so repeated signals while a loop has not yet
            // consumed the last one add nothing and do not throw.
            try
            {
                semaphore.Release();
            }
            catch (SemaphoreFullException)
            {
            }
        }

        private void RemoveEntriesBySources(params DeviceSource[] sources)
        {
            // Same as RemoveEntriesBySource for several sources at once; duplicates in the
            // arguments collapse in the set.
            var sourceSet = new HashSet<DeviceSource>(sources);
            foreach (KeyValuePair<string, DeviceEntry> pair in deviceStates)
            {
                if (sourceSet.Contains(pair.Value.Source))
                {
                    deviceStates.TryRemove(pair.Key, out _);
                }
            }
        }

        private void PruneEntries(DeviceSource source, IReadOnlySet<string> keepKeys)
        {
            // Removes entries of one source whose keys are not in keepKeys; entries of other
            // sources are untouched. Example: with keepKeys {A} and entries A and B of that
            // source, only B is removed.
            foreach (KeyValuePair<string, DeviceEntry> pair in deviceStates)
            {
                if (pair.Value.Source == source && !keepKeys.Contains(pair.Key))
                {
                    deviceStates.TryRemove(pair.Key, out _);
                }
            }
        }

        private static bool IsVisibleEntry(DeviceEntry entry)
        {
            // Entries with a blank key are always visible. Otherwise an entry is hidden if either
            // its config key or its key is on the hidden list.
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                return true;
            }

            return !AppSettings.IsHiddenDevice(entry.UserConfigKey) && !AppSettings.IsHiddenDevice(entry.Key);
        }

        private static int? ClampBattery(int battery)
        {
            if (battery >= 0)
            {
                return Math.Clamp(battery, 0, 100);
            }

            return null;
        }

        private static string ResolveEntryKey(string name, string deviceId)
        {
            // A non-blank id wins over the name; a whitespace-only id falls back to the name.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                return deviceId;
            }

            return name;
        }

        private static string ResolveConnectionLabel(string status, bool isConnected, int? battery)
        {
            // Checks run in order: connected, then any battery value, then markers in the status
            // text, then the fallback label. A battery reading alone earns the same label as a
            // live connection.
            if (isConnected)
            {
                return StringTable.Vu();
            }

            if (battery.HasValue)
            {
                return StringTable.Vu();
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                if (status.Contains(StringTable.Qx(), StringComparison.OrdinalIgnoreCase)
                    || status.Contains(StringTable.QY(), StringComparison.OrdinalIgnoreCase))
                {
                    return StringTable.VV();
                }

                if (status.Contains(StringTable.Qz(), StringComparison.OrdinalIgnoreCase))
                {
                    return StringTable.Vu();
                }
            }

            return StringTable.Pr();
        }

        private static string HashDeviceId(string rawDeviceId)
        {
            // Produces a short stable id: SHA-256 of the trimmed UTF-8 text, with the first 12 hex
            // digits (48 bits) lowercased. Leading and trailing spaces therefore do not change the
            // result, and blank input gives an empty string.
            if (string.IsNullOrWhiteSpace(rawDeviceId))
            {
                return string.Empty;
            }

            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(rawDeviceId.Trim());
                byte[] hash = sha.ComputeHash(bytes);
                return Convert.ToHexString(hash).Substring(0, 12).ToLowerInvariant();
            }
        }

        public void ApplyIdlePollingSettings()
        {
            // Logs the current idle-pause settings, then wakes only the connect loop; the battery
            // and device loops are not signalled.
            Logger.Info(
                $"{StringTable.biD()}{AppSettings.PauseBatteryPollingWhenIdleEnabled}{StringTable.bid()}{AppSettings.BatteryPollingIdleTimeoutMinutes}",
                StringTable.biE(),
                StringTable.bIG(),
                2456);
            _ = idlePolicy.IsPaused;
            TryRelease(connectSignal);
        }

        private Task RunStatusRefreshAsync(CancellationToken cancellationToken, string reason)
        {
            // Status-only wrapper; the battery-only wrapper below passes the opposite flags.
            return RunGatedAsync(true, false, reason, cancellationToken);
        }

        private Task RunBatteryRefreshAsync(CancellationToken cancellationToken, string reason)
        {
            return RunGatedAsync(false, true, reason, cancellationToken);
        }

        private Task RunGatedAsync(bool refreshStatus, bool refreshBattery, string reason, CancellationToken cancellationToken)
        {
            // The idle guard receives both start callbacks plus SignalAllLoops, and which
            // callbacks run depends on the two flags and the guard. The reason text travels in the
            // context's deviceId field.
            var context = new DeviceTaskContext();
            context.monitor = this;
            context.cancellationToken = cancellationToken;
            context.deviceId = reason;
            return idlePolicyGuard.RunWhenIdleAsync(
                refreshStatus,
                refreshBattery,
                context.deviceId,
                context.StartStatusRefresh,
                context.StartBatteryRefresh,
                SignalAllLoops,
                context.cancellationToken);
        }

        private static TimeSpan GetDeviceRefreshInterval()
        {
            // Both intervals are read from settings on every call, so a changed setting takes
            // effect the next time a deadline is computed.
            return TimeSpan.FromSeconds(AppSettings.DeviceRefreshIntervalSeconds);
        }

        private static TimeSpan GetBatteryRefreshInterval()
        {
            return TimeSpan.FromSeconds(AppSettings.BatteryRefreshIntervalSeconds);
        }

        private static DateTimeOffset GetNextDeadline(DateTimeOffset last, TimeSpan interval)
        {
            // Returns the first step of interval after last that lies strictly in the future,
            // skipping missed slots. Example: last 12:00:00, interval 30 s, now 12:01:10 gives
            // 12:01:30.
            DateTimeOffset next = last.Add(interval);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            while (next <= now)
            {
                next = next.Add(interval);
            }

            return next;
        }

        private void OnRadioStateChanged(Radio radio, object args)
        {
            // Dispose sets the flag before taking ioLock, so a handler that reads the flag after
            // that returns without starting a refresh. The refresh task is not awaited and gets
            // the shutdown token.
            lock (ioLock)
            {
                if (Volatile.Read(ref disposed) != 0)
                {
                    return;
                }

                _ = RefreshRadiosAsync(shutdownSource.Token);
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds; later calls return at once.
            if (Interlocked.Exchange(ref disposed, 1) == 1)
            {
                return;
            }

            // Shutdown order: cancel the shutdown token, unhook and clear radios, then cancel and
            // dispose the per-key and per-device token sources. Next it waits up to 3 seconds
            // before disposing providers, and finally disposes the semaphore and the shutdown
            // source.
            shutdownSource.Cancel();
            lock (ioLock)
            {
                foreach (Radio radio in radios)
                {
                    radio.StateChanged -= OnRadioStateChanged;
                }

                radios.Clear();
            }

            lock (removalLock)
            {
                foreach (CancellationTokenSource source in cancelsByKey.Values)
                {
                    // Each source is cancelled and disposed in its own try, so one failure does
                    // not stop the rest.
                    try
                    {
                        source.Cancel();
                        source.Dispose();
                    }
                    catch
                    {
                    }
                }

                cancelsByKey.Clear();
                foreach (CancellationTokenSource source in cancelsByDevice.Values)
                {
                    try
                    {
                        source.Cancel();
                        source.Dispose();
                    }
                    catch
                    {
                    }
                }

                cancelsByDevice.Clear();
                // The cached identity is cleared under the same lock as the token maps.
                cachedDeviceId = null;
                cachedDisplayName = null;
            }

            bool acquired;
            try
            {
                // Providers are disposed whether or not the wait succeeded, and the semaphore is
                // released only if it was acquired. ObjectDisposedException counts as not
                // acquired.
                acquired = disposeSemaphore.Wait(TimeSpan.FromSeconds(3));
            }
            catch (ObjectDisposedException)
            {
                acquired = false;
            }

            try
            {
                foreach (IBatteryProvider provider in batteryProviders)
                {
                    if (provider is IDisposable disposable)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                if (acquired)
                {
                    try
                    {
                        disposeSemaphore.Release();
                    }
                    catch
                    {
                    }
                }
            }

            disposeSemaphore.Dispose();
            // With a pending shutdown task, disposing the shutdown source is deferred to a
            // continuation that runs after that task finishes; otherwise it is disposed here.
            if (pendingShutdown != null)
            {
                pendingShutdown.ContinueWith(DisposeCancellationSource, TaskScheduler.Default);
                return;
            }

            shutdownSource.Dispose();
        }
    }
}
