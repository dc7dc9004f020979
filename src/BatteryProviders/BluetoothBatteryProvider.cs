/*
 * Watches Bluetooth LE advertisements that carry manufacturer data with one fixed company id,
 * decodes each accepted payload into left, right and case battery levels, and publishes up to
 * three of the strongest connected devices to the battery-provider context as numbered slots.
 * StartScanAsync creates and starts the watcher on first use. OnAdvertisementReceived filters by
 * signal strength, parses through TryParseAdvertisement and PacketParser, and confirms a
 * connection by the device address (a system query cached for five seconds) or by the context's
 * connected-device list (cached for three seconds). RequestPublish decides when PublishDevices
 * rewrites the slots, and lastStates records what was last sent so that change detection can force
 * an update.
 */
using System.Collections.Concurrent;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using Microsoft.Extensions.DependencyInjection;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using EasyBluetooth;
using App.Controls;
using Localization;
using UsbCapture;
using DeviceBatteryReader = App.Controls.DeviceBatteryReader;

namespace BatteryProviders;

/// <summary>
/// Keeps the context passed to StartScanAsync or ReportValueAsync in providerContext;
/// RequestPublish and PublishDevices return early while it is null, so nothing is published before
/// one of those calls.
/// </summary>
public sealed class BluetoothBatteryProvider : IBatteryProvider, IDisposable
{
    /// <summary>
    /// The watcher filter requests only manufacturer data sections with this company id, and the
    /// handler skips every other section in the same advertisement.
    /// </summary>
    private const ushort AppleCompanyId = 0x004C;

    /// <summary>
    /// Model ids treated as single-battery: PublishDevices publishes one level from the right
    /// component for them, and ConvertLevel adds no +5 to their levels.
    /// </summary>
    private const ushort SingleBatteryModelId1 = 0x200A;

    private const ushort SingleBatteryModelId2 = 0x201F;

    /// <summary>
    /// Stays null until EnsureWatcher runs; Dispose checks for null before stopping the watcher or
    /// unsubscribing.
    /// </summary>
    private BluetoothLEAdvertisementWatcher? watcher;

    /// <summary>
    /// Guards isWatching, lastDiagnosticLog, lastPublish and the publishedKeys reference; the two
    /// dictionaries are concurrent and are used without this lock.
    /// </summary>
    private readonly object sync = new();

    /// <summary>
    /// Entries are keyed by BuildModelKey when the context reports a connection and by
    /// BuildAddressKey otherwise; key comparisons ignore case.
    /// </summary>
    private readonly ConcurrentDictionary<string, DiscoveredDevice> discoveredDevices = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Age after which a device is no longer published. GetStaleAfter picks 35 s while throttled
    /// and 10 s otherwise.
    /// </summary>
    private static readonly TimeSpan ThrottledStaleAfter = TimeSpan.FromSeconds(35);

    private static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Minimum gap between diagnostic dumps while throttled, enforced by ShouldLogDiagnostics.
    /// </summary>
    private static readonly TimeSpan DiagnosticLogInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Minimum gap between publishes that are neither forced nor triggered by a stale device while
    /// throttled.
    /// </summary>
    private static readonly TimeSpan PublishInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Static and volatile, so it is shared by every instance. When false, RequestPublish publishes
    /// on every call and diagnostics are logged on every parsed advertisement.
    /// </summary>
    private static volatile bool throttled = true;

    private IBatteryProviderContext? providerContext;

    /// <summary>
    /// Last value from ReportValueAsync; PublishDevices forwards it to each filled slot only when
    /// it is above zero.
    /// </summary>
    private int reportedValue;

    /// <summary>
    /// Number of slot ids that PublishDevices manages; it fills at most this many and removes the
    /// rest.
    /// </summary>
    private const int MaxSlots = 3;

    /// <summary>
    /// Read and set under sync so that repeated StartScanAsync calls start the watcher only once.
    /// </summary>
    private bool isWatching;

    /// <summary>
    /// Together with lastLoggedThreshold, lets LogRssiThreshold write at most once per 30 s unless
    /// the threshold value changes.
    /// </summary>
    private DateTimeOffset lastThresholdLog = DateTimeOffset.MinValue;

    private int? lastLoggedThreshold;

    private DateTimeOffset lastDiagnosticLog = DateTimeOffset.MinValue;

    /// <summary>
    /// Time of the last throttled publish; read and written only under sync.
    /// </summary>
    private DateTimeOffset lastPublish = DateTimeOffset.MinValue;

    /// <summary>
    /// Battery values last published for each device key. HasChanged compares against these entries
    /// and treats a missing entry as a change.
    /// </summary>
    private readonly ConcurrentDictionary<string, LastBatteryState> lastStates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Device keys that filled slots in the last publish. The set is replaced rather than mutated,
    /// and RequestPublish copies it under sync before iterating.
    /// </summary>
    private HashSet<string> publishedKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How long a per-address result in addressConnectionCache is reused; null results are cached
    /// for the same time.
    /// </summary>
    private static readonly TimeSpan AddressCacheDuration = TimeSpan.FromSeconds(5);

    private static readonly ConcurrentDictionary<ulong, CachedAddressConnection> addressConnectionCache = new();

    /// <summary>
    /// How long the single shared ConnectionState snapshot is reused. A default checkedAt marks the
    /// snapshot as never filled.
    /// </summary>
    private static readonly TimeSpan ConnectionStateCacheDuration = TimeSpan.FromSeconds(3);

    private static ConnectionState cachedConnectionState;

    private static readonly object connectionStateLock = new();

    /// <summary>
    /// Display names by model id, with both single-battery ids mapped to one entry.
    /// TryParseAdvertisement builds a name from the hex id for any id not listed here.
    /// </summary>
    private static readonly Dictionary<ushort, string> ModelNames = new()
    {
        [0x2002] = StringTable.blB(), [0x200F] = StringTable.blb(), [0x200E] = StringTable.blC(), [0x200A] = StringTable.blc(), [0x201F] = StringTable.blc(),
        [0x2013] = StringTable.blD(), [0x2014] = StringTable.bld(), [0x2024] = StringTable.blE(), [0x2027] = StringTable.ble(), [0x2011] = StringTable.blF(),
        [0x2003] = StringTable.blf()
    };

    /// <summary>
    /// The watcher is made on the first scan, so constructing the provider touches no Bluetooth
    /// API.
    /// </summary>
    private BluetoothLEAdvertisementWatcher EnsureWatcher()
    {
        // Later calls return the same instance, so the filter and the event handler are attached
        // only once.
        if (watcher != null)
        {
            return watcher;
        }
        // Active scanning asks devices for scan responses in addition to their advertisements.
        watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };
        // Asks the system to deliver only advertisements whose manufacturer data carries this
        // company id.
        watcher.AdvertisementFilter.Advertisement.ManufacturerData.Add(new BluetoothLEManufacturerData
        {
            CompanyId = AppleCompanyId
        });
        watcher.Received += OnAdvertisementReceived;
        return watcher;
    }

    public string Name => StringTable.bLS();

    /// <summary>
    /// Returns true, so diagnostics in the handler are gated only by throttled and
    /// ShouldLogDiagnostics.
    /// </summary>
    private static bool IsVerboseLogging()
    {
        return true;
    }

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        // The context is stored before the watcher starts, so advertisements that arrive right
        // away can publish.
        providerContext = context;
        lock (sync)
        {
            if (!isWatching)
            {
                EnsureWatcher().Start();
                isWatching = true;
            }
        }
        // Forced, so the slots reflect the current state at once, including removal of all slots
        // when nothing has been found yet.
        RequestPublish(true);
        return Task.CompletedTask;
    }

    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
    {
        providerContext = context;
        reportedValue = value;
        // Not forced, but checkStale lets RequestPublish skip the 30 s gate when a published
        // device has aged out or disappeared.
        RequestPublish(false, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs for each advertisement. Because the method is async void, control goes back to the
    /// watcher at the first await, and the rest of the work runs later.
    /// </summary>
    private async void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        // For example, with a threshold of -60, an advertisement at -72 dBm is dropped and one at
        // -55 dBm goes on.
        int threshold = AppSettings.AirPodsRssiThreshold;
        bool passesThreshold = args.RawSignalStrengthInDBm >= threshold;
        // Logged before the threshold check; LogRssiThreshold rate-limits this line.
        LogRssiThreshold(threshold, StringTable.GetCachedString12465() + args.RawSignalStrengthInDBm + StringTable.GetCachedString12466() + passesThreshold);
        if (args.RawSignalStrengthInDBm < threshold)
        {
            return;
        }

        bool verbose = IsVerboseLogging();
        // The enumerator is disposed in finally. Because of the break below, only the first
        // matching section that parses leads to an update.
        IEnumerator<BluetoothLEManufacturerData> enumerator = args.Advertisement.ManufacturerData.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                BluetoothLEManufacturerData data = enumerator.Current;
                if (data.CompanyId != AppleCompanyId)
                {
                    continue;
                }

                ParsedDevice device;
                ParsedAdvertisement advertisement;
                string? failReason;
                // On a parse failure, the data length and the hex dump are logged; the hex dump is
                // filled only when verbose.
                if (!TryParseAdvertisement(data.Data, verbose, out device, out advertisement, out failReason))
                {
                    // Skips logging when not verbose, or when throttled and the 30 s diagnostic
                    // window has not yet elapsed.
                    if (!verbose || (throttled && !ShouldLogDiagnostics()))
                    {
                        continue;
                    }
                    global::EasyBluetooth.Services.Logger.Debug(StringTable.GetCachedString12467() + args.BluetoothAddress.ToString(StringTable.BbC()) + StringTable.GetCachedString12468() + advertisement.dataLength + StringTable.Cpu() + advertisement.rawHex, StringTable.GetCachedString12470(), StringTable.bLZ(), 174);
                    if (!string.IsNullOrWhiteSpace(failReason))
                    {
                        global::EasyBluetooth.Services.Logger.Debug(string.Concat(StringTable.GetCachedString12471(), failReason), StringTable.GetCachedString12470(), StringTable.bLZ(), 177);
                    }
                    continue;
                }

                // Two independent checks: a system query on this address, and a name match against
                // the context's connected devices. Either one returning true counts as connected,
                // and null means unknown.
                bool? addressConnected = await GetAddressConnectedAsync(args.BluetoothAddress);
                ConnectionState state = await GetConnectionStateAsync(providerContext!);
                bool? contextConnected = state.connected;
                bool isConnected = addressConnected == true || contextConnected == true;
                // Claims the diagnostic window once here, so the detail lines below and the
                // not-connected line are written together.
                bool logDiagnostics = verbose && (!throttled || ShouldLogDiagnostics());
                if (logDiagnostics)
                {
                    global::EasyBluetooth.Services.Logger.Debug(StringTable.GetCachedString12472() + args.BluetoothAddress.ToString(StringTable.BbC()) + StringTable.GetCachedString12468() + advertisement.dataLength + StringTable.Cpu() + advertisement.rawHex, StringTable.GetCachedString12470(), StringTable.bLZ(), 198);
                    string addressState = FormatConnection(addressConnected);
                    string contextState = FormatConnection(contextConnected);
                    string componentStatus = StringTable.GetCachedString12473() + DescribeComponentStatus(advertisement.leftRaw) + StringTable.aIl() + DescribeComponentStatus(advertisement.rightRaw) + StringTable.aIM() + DescribeComponentStatus(advertisement.caseRaw);
                    global::EasyBluetooth.Services.Logger.Debug(StringTable.GetCachedString12474() + device.modelName + StringTable.GetCachedString12475() + device.modelId.ToString(StringTable.hW()) + StringTable.GetCachedString12476() + device.modelId.ToString(StringTable.hW()) + StringTable.GetCachedString12477() + StringTable.GetCachedString12478() + advertisement.leftRaw + StringTable.aci() + device.leftPercent + StringTable.GetCachedString12479() + advertisement.rightRaw + StringTable.aci() + device.rightPercent + StringTable.GetCachedString12480() + StringTable.GetCachedString12481() + advertisement.caseRaw + StringTable.aci() + device.casePercent + StringTable.GetCachedString12482() + device.isCharging + StringTable.VY() + StringTable.GetCachedString12483() + advertisement.isFlipped + StringTable.GetCachedString12484() + advertisement.chargeStatusRaw.ToString(StringTable.aBN()) + StringTable.VY() + componentStatus + StringTable.GetCachedString12485() + addressState + StringTable.GetCachedString12486() + contextState, StringTable.GetCachedString12470(), StringTable.bLZ(), 205);
                    if (!string.IsNullOrWhiteSpace(state.deviceNames))
                    {
                        global::EasyBluetooth.Services.Logger.Debug(StringTable.GetCachedString12487() + state.deviceNames, StringTable.GetCachedString12470(), StringTable.bLZ(), 212);
                    }
                }

                // A device that is not connected is removed under both key forms, and the slots
                // are republished only if something was actually removed.
                if (!isConnected)
                {
                    if (logDiagnostics)
                    {
                        global::EasyBluetooth.Services.Logger.Debug(StringTable.GetCachedString12488() + FormatConnection(addressConnected) + StringTable.GetCachedString12489() + FormatConnection(contextConnected) + StringTable.GetCachedString12490() + args.BluetoothAddress.ToString(StringTable.BbC()) + StringTable.GetCachedString12491() + device.modelName + StringTable.GetCachedString12492() + device.modelId.ToString(StringTable.hW()) + StringTable.StringAt687(), StringTable.GetCachedString12470(), StringTable.bLZ(), 219);
                    }

                    string addressKey = BuildAddressKey(args.BluetoothAddress, device.modelId);
                    string modelKey = BuildModelKey(device.modelId);
                    bool removedDevice = false;
                    bool removedState = false;
                    DiscoveredDevice removed;
                    removedDevice |= discoveredDevices.TryRemove(addressKey, out removed);
                    removedDevice |= discoveredDevices.TryRemove(modelKey, out removed);
                    LastBatteryState removedBatteryState;
                    removedState |= lastStates.TryRemove(addressKey, out removedBatteryState);
                    removedState |= lastStates.TryRemove(modelKey, out removedBatteryState);
                    if (removedDevice || removedState)
                    {
                        RequestPublish(force: true);
                    }
                    return;
                }

                // With context confirmation, the model key is used, so advertisements of that
                // model from any address update one entry; otherwise the address key keeps
                // same-model devices apart.
                string key = (contextConnected == true) ? BuildModelKey(device.modelId) : BuildAddressKey(args.BluetoothAddress, device.modelId);
                DiscoveredDevice discovered = new DiscoveredDevice
                {
                    Key = key,
                    BluetoothAddress = args.BluetoothAddress,
                    ModelId = device.modelId,
                    ModelName = device.modelName,
                    LeftPercent = device.leftPercent,
                    RightPercent = device.rightPercent,
                    CasePercent = device.casePercent,
                    IsCharging = device.isCharging,
                    IsSystemConnected = true,
                    Rssi = args.RawSignalStrengthInDBm,
                    LastSeenUtc = DateTimeOffset.UtcNow
                };
                // Stored before change detection, so a forced publish already includes this
                // reading.
                discoveredDevices[key] = discovered;
                // Compares against what was last published rather than what was last seen, so a
                // reading that was never published still forces a publish.
                bool changed = HasChanged(key, discovered);
                // Unchanged readings are published only when the throttle window allows.
                RequestPublish(changed);
                break;
            }
        }
        finally
        {
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true at most once per DiagnosticLogInterval across all callers; a true result claims
    /// the window by updating the timestamp under sync.
    /// </summary>
    private bool ShouldLogDiagnostics()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (sync)
        {
            if (now - lastDiagnosticLog < DiagnosticLogInterval)
            {
                return false;
            }
            lastDiagnosticLog = now;
            return true;
        }
    }

    /// <summary>
    /// A missing key counts as a change, so the first reading for a device forces a publish.
    /// </summary>
    private bool HasChanged(string key, DiscoveredDevice device)
    {
        if (!lastStates.TryGetValue(key, out LastBatteryState state))
        {
            return true;
        }
        // The charging and connection flags count as well, so a charging-state flip alone forces a
        // publish.
        return state.leftPercent != device.LeftPercent || state.rightPercent != device.RightPercent || state.casePercent != device.CasePercent || state.isCharging != device.IsCharging || state.isSystemConnected != device.IsSystemConnected;
    }

    private static TimeSpan GetStaleAfter()
    {
        if (!throttled)
        {
            return StaleAfter;
        }
        return ThrottledStaleAfter;
    }

    /// <summary>
    /// When not throttled, publishes on every call. Otherwise it publishes if forced, if checkStale
    /// finds a published key that is gone or older than the stale age, or if 30 s have passed. For
    /// example, an unforced call 12 s after the last publish, with no stale key, returns without
    /// publishing.
    /// </summary>
    private void RequestPublish(bool force, bool checkStale = false)
    {
        // Read into a local, so the null check and the later use see the same reference.
        IBatteryProviderContext context = providerContext;
        if (context == null)
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (!throttled)
        {
            PublishDevices(now);
            return;
        }
        TimeSpan staleAfter = GetStaleAfter();
        bool hasStale = false;
        if (checkStale)
        {
            HashSet<string> keys;
            lock (sync)
            {
                // Copied under the lock because PublishDevices swaps the set; the iteration then
                // runs outside the lock.
                keys = new HashSet<string>(publishedKeys, StringComparer.OrdinalIgnoreCase);
            }
            foreach (string key in keys)
            {
                DiscoveredDevice device;
                if (!discoveredDevices.TryGetValue(key, out device) || now - device.LastSeenUtc > staleAfter)
                {
                    hasStale = true;
                    break;
                }
            }
        }
        // The check and the update of lastPublish happen under one lock, so two concurrent callers
        // cannot both pass the gate.
        lock (sync)
        {
            if (!force && !hasStale && now - lastPublish < PublishInterval)
            {
                return;
            }
            lastPublish = now;
        }
        PublishDevices(now);
    }

    /// <summary>
    /// Three-state text for logs: unknown, not connected, or connected.
    /// </summary>
    private static string FormatConnection(bool? connected)
    {
        if (!connected.HasValue)
        {
            return StringTable.Oy();
        }
        if (!connected.Value)
        {
            return StringTable.bLs();
        }
        return StringTable.bLT();
    }

    /// <summary>
    /// Cached per address. Concurrent misses may both query, and the last write wins.
    /// </summary>
    private static async Task<bool?> GetAddressConnectedAsync(ulong address)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (addressConnectionCache.TryGetValue(address, out var cached) && now - cached.cachedAt < AddressCacheDuration)
        {
            return cached.connected;
        }
        bool? queried = await QueryAddressConnectedAsync(address);
        bool? connected = queried;
        addressConnectionCache[address] = new CachedAddressConnection
        {
            cachedAt = now,
            connected = connected
        };
        return connected;
    }

    private static bool IsSingleBatteryModel(ushort modelId)
    {
        if (modelId != SingleBatteryModelId1)
        {
            return modelId == SingleBatteryModelId2;
        }
        return true;
    }

    /// <summary>
    /// Looks up the address first as an LE device and then as a classic device, requesting one
    /// property, and returns the first boolean found for it. An exception, or no boolean at all,
    /// yields null.
    /// </summary>
    private static async Task<bool?> QueryAddressConnectedAsync(ulong address)
    {
        string[] properties = new string[1] { StringTable.aEf() };
        try
        {
            DeviceInformationCollection leDevices = await DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelectorFromBluetoothAddress(address), properties);
            foreach (DeviceInformation info in leDevices)
            {
                if (info.Properties != null && info.Properties.TryGetValue(StringTable.aEf(), out object value) && value is bool isConnected)
                {
                    bool result = isConnected;
                    return result;
                }
            }
            DeviceInformationCollection classicDevices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromBluetoothAddress(address), properties);
            foreach (DeviceInformation info in classicDevices)
            {
                if (info.Properties != null && info.Properties.TryGetValue(StringTable.aEf(), out object value) && value is bool isConnected)
                {
                    bool result = isConnected;
                    return result;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The lock covers only the cache read and the cache write, not the await, so concurrent misses
    /// may each query the reader.
    /// </summary>
    private static async Task<ConnectionState> GetConnectionStateAsync(IBatteryProviderContext context)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (connectionStateLock)
        {
            if (cachedConnectionState.checkedAt != default(DateTimeOffset) && now - cachedConnectionState.checkedAt < ConnectionStateCacheDuration)
            {
                return cachedConnectionState;
            }
        }
        ConnectionState state = new ConnectionState
        {
            checkedAt = now,
            connected = null,
            deviceNames = string.Empty
        };
        try
        {
            // If the context has no such service, connected stays null and that unknown result is
            // still cached.
            if (context?.Services.GetService(typeof(DeviceBatteryReader)) is DeviceBatteryReader reader)
            {
                List<DeviceModel> result = await reader.GetConnectedDevicesAsync();
                List<DeviceModel> devices = result;
                // Blank names are dropped and duplicates removed, ignoring case, before matching
                // and joining the names for logs.
                List<string> names = devices.Select((DeviceModel x) => x.Name).Where((string x) => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                bool anyAirPods = names.Any(IsAirPodsName);
                // Becomes false rather than null when the reader answers but no name matches.
                state.connected = anyAirPods;
                state.deviceNames = ((names.Count > 0) ? string.Join(StringTable.Zm(), names) : string.Empty);
            }
        }
        catch
        {
            // A failed lookup is cached as unknown for the same 3 s.
            state.connected = null;
            state.deviceNames = string.Empty;
        }
        lock (connectionStateLock)
        {
            cachedConnectionState = state;
        }
        return state;
    }

    /// <summary>
    /// True if the name contains any of four fixed substrings, ignoring case; blank names never
    /// match.
    /// </summary>
    private static bool IsAirPodsName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        return name.Contains(StringTable.bIx(), StringComparison.OrdinalIgnoreCase) || name.Contains(StringTable.bLt(), StringComparison.OrdinalIgnoreCase) || name.Contains(StringTable.bLU(), StringComparison.OrdinalIgnoreCase) || name.Contains(StringTable.bLu(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps devices seen within the stale age, at or above the current threshold and marked
    /// connected, orders them strongest first, and caps them at MaxSlots. For example, two
    /// qualifying devices at -50 and -65 dBm fill slots 0 and 1, and slot 2 is removed.
    /// </summary>
    private void PublishDevices(DateTimeOffset now)
    {
        IBatteryProviderContext context = providerContext;
        if (context == null)
        {
            return;
        }
        // The threshold is read again here, so raising it hides stored devices on the next publish
        // even without new advertisements.
        int threshold = AppSettings.AirPodsRssiThreshold;
        LogRssiThreshold(threshold, StringTable.bLV());
        TimeSpan staleAfter = GetStaleAfter();
        List<DiscoveredDevice> devices = (from x in discoveredDevices.Values
            where now - x.LastSeenUtc <= staleAfter && x.Rssi >= threshold && x.IsSystemConnected
            orderby x.Rssi descending
            select x).Take(MaxSlots).ToList();
        // With nothing to show, every slot is removed and publishedKeys is cleared, so the next
        // checkStale pass finds nothing stale.
        if (devices.Count == 0)
        {
            for (int slot = 0; slot < MaxSlots; slot++)
            {
                context.RemoveDevice(StringTable.bLv() + slot);
            }
            lock (sync)
            {
                publishedKeys.Clear();
            }
            return;
        }
        HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int slot = 0; slot < MaxSlots; slot++)
        {
            string slotKey = StringTable.bLv() + slot;
            if (slot >= devices.Count)
            {
                context.RemoveDevice(slotKey);
                continue;
            }
            DiscoveredDevice device = devices[slot];
            keys.Add(device.Key);
            // The display name joins the model name with the low 32 bits of the address, which
            // keeps same-model devices distinguishable.
            string shortAddress = FormatShortAddress(device.BluetoothAddress);
            string displayName = device.ModelName + StringTable.yU() + shortAddress + StringTable.StringAt687();
            string status = ((!device.IsCharging) ? (StringTable.bLW() + device.Rssi + StringTable.bLw()) : (StringTable.bLW() + device.Rssi + StringTable.bLX()));
            // Single-battery models send one level taken from the right component and pass level <
            // 0 as a flag. Other models send all three levels through ApplyLegacyReport.
            if (IsSingleBatteryModel(device.ModelId))
            {
                int level = device.RightPercent;
                context.UpsertDevice(displayName, slotKey, level, status, DeviceSource.AirPods, level < 0, false, false, device.IsCharging, false, null);
            }
            else
            {
                context.ApplyLegacyReport(displayName, slotKey, device.LeftPercent, device.RightPercent, device.CasePercent, status, device.IsCharging);
            }
            if (reportedValue > 0)
            {
                context.NotifyBatteryLevel(slotKey, reportedValue);
            }
            // Recorded under the device key, so HasChanged later compares against exactly what was
            // sent.
            lastStates[device.Key] = new LastBatteryState
            {
                leftPercent = device.LeftPercent,
                rightPercent = device.RightPercent,
                casePercent = device.CasePercent,
                isCharging = device.IsCharging,
                isSystemConnected = device.IsSystemConnected
            };
        }
        lock (sync)
        {
            // The set is swapped rather than mutated, so a copy taken in RequestPublish never sees
            // a half-built set.
            publishedKeys = keys;
        }
    }

    /// <summary>
    /// Logs when the threshold differs from the last logged value or when 30 s have passed. Its
    /// fields are read and written without a lock.
    /// </summary>
    private void LogRssiThreshold(int threshold, string message)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool thresholdChanged = !lastLoggedThreshold.HasValue || lastLoggedThreshold.Value != threshold;
        bool intervalElapsed = now - lastThresholdLog >= TimeSpan.FromSeconds(30.0);
        if (thresholdChanged || intervalElapsed)
        {
            lastLoggedThreshold = threshold;
            lastThresholdLog = now;
            global::EasyBluetooth.Services.Logger.Debug(StringTable.bLx() + threshold + StringTable.bLY() + message, StringTable.bLy(), StringTable.bLZ(), 591);
        }
    }

    /// <summary>
    /// Reads the whole buffer into an array, records its length and an optional hex dump for
    /// diagnostics, and then hands the bytes to PacketParser. On failure, advertisement still holds
    /// the length and hex that the caller logs.
    /// </summary>
    private static bool TryParseAdvertisement(IBuffer buffer, bool captureHex, out ParsedDevice device, out ParsedAdvertisement advertisement, out string? failReason)
    {
        device = default(ParsedDevice);
        advertisement = default(ParsedAdvertisement);
        failReason = null;
        DataReader reader = DataReader.FromBuffer(buffer);
        byte[] bytes = new byte[(int)buffer.Length];
        reader.ReadBytes(bytes);
        advertisement.dataLength = bytes.Length;
        advertisement.rawHex = (captureHex ? BitConverter.ToString(bytes).Replace(StringTable.uw(), StringTable.StringAt610()) : string.Empty);
        if (!PacketParser.TryParse(new ReadOnlySpan<byte>(bytes), out BatteryStatusPacket packet, out failReason))
        {
            return false;
        }
        ushort modelId = packet.ModelId;
        string modelName;
        if (!ModelNames.TryGetValue(modelId, out string? knownName))
        {
            modelName = StringTable.bla() + modelId.ToString(StringTable.hW()) + StringTable.StringAt687();
        }
        else
        {
            modelName = knownName;
        }
        int caseRaw = packet.CaseRaw;
        int chargeStatus = packet.ChargeStatusRaw;
        bool flipped = packet.IsFlipped;
        int leftRaw = packet.LeftRaw;
        int rightRaw = packet.RightRaw;
        // Mask 4 of the charge status marks the case. Masks 1 and 2 mark left and right, swapped
        // when flipped. For example, status 1 gives left charging when not flipped and right
        // charging when flipped.
        bool caseCharging = (chargeStatus & 4) != 0;
        bool leftCharging = (flipped ? (chargeStatus & 2) : (chargeStatus & 1)) != 0;
        bool rightCharging = (flipped ? (chargeStatus & 1) : (chargeStatus & 2)) != 0;
        advertisement.leftRaw = leftRaw;
        advertisement.rightRaw = rightRaw;
        advertisement.caseRaw = caseRaw;
        advertisement.isFlipped = flipped;
        advertisement.chargeStatusRaw = chargeStatus;
        device = new ParsedDevice
        {
            modelId = modelId,
            modelName = modelName,
            leftPercent = ConvertLevel(leftRaw, modelId),
            rightPercent = ConvertLevel(rightRaw, modelId),
            casePercent = ConvertLevel(caseRaw, modelId),
            isCharging = caseCharging || leftCharging || rightCharging
        };
        return true;
    }

    /// <summary>
    /// Raw 15 maps to -1, 10 to 14 clamp to 100, and negative values give -1. Otherwise the result
    /// is raw*10, plus 5 unless the model is single-battery. For example, raw 7 gives 75, or 70 for
    /// a single-battery model.
    /// </summary>
    private static int ConvertLevel(int raw, ushort modelId)
    {
        if (raw == 15)
        {
            return -1;
        }
        if (raw >= 10)
        {
            return 100;
        }
        if (raw < 0)
        {
            return -1;
        }
        bool singleBattery = IsSingleBatteryModel(modelId);
        int percent = raw * 10 + ((!singleBattery) ? 5 : 0);
        if (percent > 100)
        {
            percent = 100;
        }
        if (percent < 0)
        {
            percent = 0;
        }
        return percent;
    }

    /// <summary>
    /// Separates raw 15, which ConvertLevel maps to -1, from every other raw value in log output.
    /// </summary>
    internal static string DescribeComponentStatus(int raw)
    {
        if (raw != 15)
        {
            return StringTable.blG();
        }
        return StringTable.blg();
    }

    /// <summary>
    /// Includes both model and address, so two devices of one model stay separate.
    /// </summary>
    private static string BuildAddressKey(ulong address, ushort modelId)
    {
        return modelId.ToString(StringTable.ux()) + StringTable.VO() + address.ToString(StringTable.bLz());
    }

    /// <summary>
    /// Model-only key, which holds one entry per model regardless of address.
    /// </summary>
    private static string BuildModelKey(ushort modelId)
    {
        return modelId.ToString(StringTable.ux()) + StringTable.blA();
    }

    /// <summary>
    /// Masks the address to its low 32 bits before formatting.
    /// </summary>
    private static string FormatShortAddress(ulong address)
    {
        return (address & 0xFFFFFFFFuL).ToString(StringTable.StringAt653());
    }

    /// <summary>
    /// Stops the watcher under sync and clears isWatching, then detaches the handler. Exceptions
    /// from Stop and from unsubscribing are swallowed.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (isWatching)
            {
                try
                {
                    watcher?.Stop();
                }
                catch
                {
                }
                isWatching = false;
            }
        }
        try
        {
            if (watcher != null)
            {
                watcher.Received -= OnAdvertisementReceived;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// One entry per key; the handler stores a fresh instance for each accepted advertisement
    /// instead of updating the old one.
    /// </summary>
    private sealed class DiscoveredDevice
    {
        public string Key { get; set; } = string.Empty;

        public ulong BluetoothAddress { get; set; }

        public ushort ModelId { get; set; }

        public string ModelName { get; set; } = string.Empty;

        public int LeftPercent { get; set; }

        public int RightPercent { get; set; }

        public int CasePercent { get; set; }

        public bool IsCharging { get; set; }

        public bool IsSystemConnected { get; set; }

        public short Rssi { get; set; }

        public DateTimeOffset LastSeenUtc { get; set; }
    }

    /// <summary>
    /// Snapshot of the published values that HasChanged compares against.
    /// </summary>
    private struct LastBatteryState
    {
        public int leftPercent;

        public int rightPercent;

        public int casePercent;

        public bool isCharging;

        public bool isSystemConnected;
    }

    /// <summary>
    /// One cached address lookup; a null connected value is cached like a known one.
    /// </summary>
    private struct CachedAddressConnection
    {
        public DateTimeOffset cachedAt;

        public bool? connected;
    }

    /// <summary>
    /// Raw fields from one payload, used only for diagnostic logging.
    /// </summary>
    private struct ParsedAdvertisement
    {
        public int dataLength;

        public string rawHex;

        public int leftRaw;

        public int rightRaw;

        public int caseRaw;

        public bool isFlipped;

        public int chargeStatusRaw;
    }

    /// <summary>
    /// Converted values from one advertisement; the percent fields use -1 for unknown.
    /// </summary>
    private struct ParsedDevice
    {
        public ushort modelId;

        public string modelName;

        public int leftPercent;

        public int rightPercent;

        public int casePercent;

        public bool isCharging;
    }

    /// <summary>
    /// Result of the context's connected-device lookup; a null connected value means the lookup
    /// gave no answer.
    /// </summary>
    private struct ConnectionState
    {
        public DateTimeOffset checkedAt;

        public bool? connected;

        public string deviceNames;
    }
}
