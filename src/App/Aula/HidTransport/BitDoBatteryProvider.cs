using System.Collections.Concurrent;
using BatteryProtocol;
using Devices2;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using EasyBluetooth.Properties;

namespace App.Aula.HidTransport;
public sealed class BitDoBatteryProvider : IBatteryProvider
{
    private const int VendorIdentifier = 0x2DC8;
    private readonly ConcurrentDictionary<string, DeviceEntry> _devices = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _scanLock = new(1, 1);      //  Prevents concurrent executions of the async method.

    private sealed class DeviceEntry(string deviceId)       //  Tracks the handle that most recently owns the HID device ID.
    {
        public string DeviceId { get; } = deviceId;
        public string DevicePath { get; set; } = string.Empty;
        public string DisplayName { get; set; } = "8BitDo Controller";
        public int ProductId { get; set; }  //  Tracks the product whose payload currently owns displayed status.
        public bool IsVerified { get; set; }
    }

    public string Name => "BitDo HID";

    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)       //  Starts BitDo battery enumeration.
    {
        await ScanAsync(context, null, cancellationToken).ConfigureAwait(false);
    }

    public async Task ReportValueAsync(IBatteryProviderContext context, int roundId,
        CancellationToken cancellationToken)       //  Starts BitDo battery enumeration for a round.
    {
        await ScanAsync(context, roundId, cancellationToken).ConfigureAwait(false);
    }

    private async Task ScanAsync(IBatteryProviderContext context, int? roundId,
        CancellationToken cancellationToken)       //  Prevents overlapping scans.
    {
        // Both public entry points share this lock, so a round scan and a start scan never
        // mutate _devices at the same time.
        await _scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ScanUnlockedAsync(context, roundId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _scanLock.Release();
        }
    }

    private async Task ScanUnlockedAsync(IBatteryProviderContext context, int? roundId,
        CancellationToken cancellationToken)       //  Resolves interface keys, then processes HID devices off the caller thread.
    {
        var containerByPath = await global::UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
        // HID enumeration and report reads block, so they run on the thread pool rather than the
        // caller's thread.
        await Task.Run(() => ProcessDevices(context,
            DeviceList.Local.GetHidDevices().Where(global::UsbCapture.DeviceScanner.IsUsbDevice),
            device => global::UsbCapture.DeviceScanner.ResolveDeviceKey(device, containerByPath),
            roundId, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    internal static bool MatchesDeviceName(string value) => value.Contains("&usb_", StringComparison.Ordinal);

    internal void ProcessDevices(IBatteryProviderContext context, IEnumerable<HidDevice> devices,
        Func<HidDevice, string> keySelector, int? roundId,								//	Manages visible BitDo HID handles.
        CancellationToken cancellationToken)												//	Carries enumeration cancellation.
    {
		var groups = devices
			.Where(device => device.VendorID == VendorIdentifier && DeviceCatalog3.IsSupportedRevision(device.ProductID))					//	Accepts only modern controller PIDs
			.GroupBy(device => BuildDeviceKey(device, keySelector), StringComparer.OrdinalIgnoreCase)							//	Sets selection scope to one HID interface physical key.
			.ToList();
		var activeKeys = groups.Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);	//	Captures physical keys still visible.
		foreach (var group in groups)
        {
            cancellationToken.ThrowIfCancellationRequested();												//	Stops enumeration after cancellation.

            global::Core.PauseGate.ThrowIfDisallowed();                                                //  Honors the pause gate.
			var physicalKey = group.Key;												//	Stores original logical key for routing and cleanup.
			// The entry is keyed by physical key and outlives a single scan, so ProductId,
			// DevicePath and IsVerified carry over and steer the next scan's candidate order.
			DeviceEntry entry = _devices.GetOrAdd(physicalKey, key => new DeviceEntry(															//	Reuses BitDo-owned device ID.
				global::UsbCapture.DeviceScanner.CombineKey("dev-", key)));													//	Formats BitDo-owned device ID.
			// Order matters: the last confirmed PID outranks catalog knowledge, which outranks the
			// last path, so a working interface keeps winning over a newly seen sibling.
			var candidates = group.OrderByDescending(device => device.ProductID == entry.ProductId)						//	Prefers last known product.
				.ThenByDescending(device => DeviceCatalog3.IsKnownProduct(device.ProductID))												//	Prefers battery-capable product IDs.
				.ThenByDescending(device => string.Equals(device.DevicePath, entry.DevicePath,							//	Compares device path.
					StringComparison.OrdinalIgnoreCase))											//	Prefers last known HID interface.
				.ThenBy(device => device.DevicePath, StringComparer.OrdinalIgnoreCase)							//	Provides deterministic fallback ordering.
				.ToList();																	//	Ensures candidate ordering is stable.
			// Every group from GroupBy has at least one device, so index zero always exists.
			var initialProductId = candidates[0].ProductID;															//	Preserves existing selected product for physical-key cleanup.
			// Registration happens before any battery read, so the controller appears in the tray
			// even when no interface yields a usable report.
			RegisterDevice(context, physicalKey, initialProductId, entry);													//	Keeps tray inventory independent of battery readability.
			// When the context accepts the round id for the device, the HID read
			// is skipped entirely; StartScanAsync passes null and so always reads.
			if (roundId.HasValue && context.TryUpdateLevel(entry.DeviceId, roundId.Value)) continue;				//	Skips BitDo devices the context already updated for this round.
			HidDevice? selected;																//	Stores selected HID interface.
			int battery;															//	Stores battery percentage.
			bool isGeneric;															//	Tracks selected product support.
			global::Devices2.DeviceScanner.TryFindDevice(candidates, cancellationToken, out selected, out battery, out isGeneric, null);								//	Selects first report-valid product.
            cancellationToken.ThrowIfCancellationRequested();											//	Stops battery processing after cancellation.

			global::Core.PauseGate.ThrowIfDisallowed();                                    //  Honors the pause gate.
			// No interface gave a valid report. An entry never verified stays silent, so a device
			// that never reported is not flagged as an unknown model.
			if (selected is null)															//	Handles unsupported battery reports.
			{
				if (entry.IsVerified)	//	Retires only safe PID rows.
				{
					global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, entry.DisplayName, entry.DeviceId,
						DeviceSource.BitDo, Strings.UnknownBitDoModel);
					if (roundId.HasValue) context.NotifyBatteryLevel(entry.DeviceId,
						roundId.Value);													//	Records the BitDo round.
				}
				continue;
			}
			var productId = selected.ProductID;															//	Tracks battery-confirmed product.
            // The pre-report registration used the top-ranked PID; when the report came from
            // another interface, the registration is republished under the PID that actually
            // reported.
            if (productId != initialProductId) RegisterDevice(context, physicalKey, productId, entry);								//	Migrates main tray from the pre-report PID to the battery PID.
			entry.DevicePath = selected.DevicePath;													//	Keeps route metadata pinned to selected interface.
			var profile = DeviceCatalog3.GetProfile(productId);										//	Reads fallback BitDo product profile.
			// Set before ProductId, but both are written before the next RegisterDevice or
			// RemoveStaleDevices call reads them, so the order between them does not matter.
			entry.IsVerified = true;											//	Marks this handle as safe to update or remove.
			entry.ProductId = productId;																//	Tracks successful PID for future validation.
			entry.DisplayName = isGeneric ? Strings.BitDoController : profile.Name;       //  Uses generic label for unknown supported PIDs.
            // Wired profiles are skipped here as in RegisterDevice, since their keys carry a
            // per-PID suffix and would duplicate the Bluetooth entry.
            if (!profile.IsUsb)																//	Wired codes are not independent Bluetooth inventory.
                context.ApplyRegistry(new BatteryUpdate{PluginId = BatteryPlugin2.PluginMetadata.Id, Source = DeviceSource.BitDo,						//	BitDo
                    PhysicalKey = physicalKey, VendorId = VendorIdentifier, ProductId = (ushort)productId,	//	Carries physical key and selected PID.
                    RouteKey = $"{VendorIdentifier:x4}\\{productId:x4}", RoleKey = profile.Role, //	Carries route and role metadata.
                    ModelKey = profile.ModelKey, DisplayName = entry.DisplayName,							//	Pins model when battery companion is ambiguous.
                    ConfirmedDeviceId = entry.DeviceId});										//	Promotes battery-confirmed HID identity.
			context.UpsertDevice(entry.DisplayName, entry.DeviceId, battery, Strings.UnknownBitDoModel,			//	Canonical BitDo battery status.
				DeviceSource.BitDo, false, false, false, false, false, null);														//	Keeps BitDo precedence over native sources.
			if (roundId.HasValue) context.NotifyBatteryLevel(entry.DeviceId,										//	BitDo
				roundId.Value);														//	Records the round of the BitDo reading.
            Logger.Info($"8BitDo battery updated: {entry.DisplayName}, PID={productId:x4}, Battery={battery}%, PhysicalKey={physicalKey}",
				Strings.Core, Strings.PhysicalKeyFound, 116);								//	Reports selected BitDo HID interface.
		}
		// Cancellation must stop before removal: a partial pass leaves activeKeys complete but
		// would otherwise retire devices while callers expect no side effects.
		cancellationToken.ThrowIfCancellationRequested();													//	Prevents false removals after cancellation.

        global::Core.PauseGate.ThrowIfDisallowed();                                            //  Honors the pause gate.
		// activeKeys holds every group seen this pass, including ones skipped by the round
		// check or with no readable battery, so only vanished devices are removed.
		RemoveStaleDevices(context, activeKeys);								//	Removes only disappeared BitDo-owned devices.
    }

    /// <summary>
    /// Wired interfaces get a "&amp;usb_" plus four-hex-digit PID suffix, for example
    /// "key&amp;usb_3106", so each wired PID forms its own group; Bluetooth keys pass through
    /// unchanged.
    /// </summary>
    private static string BuildDeviceKey(HidDevice device, Func<HidDevice, string> keySelector)	//	Separates wired interfaces that share a physical key.
    {
        var key = keySelector(device);
        if (!DeviceCatalog3.GetProfile(device.ProductID).IsUsb) return key;
        // The suffix is what MatchesDeviceName looks for.
        return $"{key}&usb_{device.ProductID:x4}";
    }

    private static void RegisterDevice(IBatteryProviderContext context, string physicalKey, int productId,
        DeviceEntry entry)		//	Publishes the Bluetooth inventory candidate for a physical key.
    {
        var profile = DeviceCatalog3.GetProfile(productId);
        // Wired profiles are never registered as Bluetooth inventory.
        if (profile.IsUsb) return;
        // Unknown PIDs register without model, candidate ID or name, leaving identity to be filled
        // in once a battery report confirms it.
        var isKnown = DeviceCatalog3.IsKnownProduct(productId);
        var registration = new DeviceRegistration{PluginId = BatteryPlugin2.PluginMetadata.Id, Source = DeviceSource.BitDo,
            PhysicalKey = physicalKey, VendorId = VendorIdentifier, ProductId = (ushort)productId,
            RouteKey = $"{VendorIdentifier:x4}\\{productId:x4}", RoleKey = profile.Role,
            MatchType = MatchKind.PhysicalKey,
            ModelKey = isKnown ? profile.ModelKey : null,
            CandidateDeviceId = isKnown ? entry.DeviceId : null,
            CandidateDisplayName = isKnown ? profile.Name : null};
        // The confirmed ID is passed only when the entry was verified under this same PID, so a
        // PID change does not carry an older identity across.
        global::DeviceProfiles.CandidatePublisher.Bind(context, registration,
            entry.IsVerified && entry.ProductId == productId ? entry.DeviceId : null, entry.DisplayName);
    }

    private void RemoveStaleDevices(IBatteryProviderContext context, IReadOnlySet<string> activeKeys)	//	Removes stale BitDo HID paths from tray and profile state.
    {
		foreach (var pair in _devices)									//	Scans previously valid BitDo handles.
		{
			if (activeKeys.Contains(pair.Key)) continue;											//	Preserves active HID path.
			// TryRemove guards against the entry having been removed already; enumerating a
			// ConcurrentDictionary while removing from it is allowed.
			if (!_devices.TryRemove(pair.Key, out var removed)) continue;					//	Avoids repeated shutdown logic.
            // Unverified entries were never published by UpsertDevice, so there is no card to
            // remove for them.
            if (removed.IsVerified) context.RemoveDevice(removed.DeviceId);					//	Removes BitDo inventory and card immediately.
		}
    }
}
