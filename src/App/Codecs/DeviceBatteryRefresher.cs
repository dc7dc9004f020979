/*
 * Refreshes battery readings for HID devices, with one refresh running at a time under a
 * semaphore. Each call enumerates devices, groups them by physical key and keeps one cache entry
 * per key. For each group it either accepts a level the context already holds for the given round,
 * or probes the group's variants to learn the model and battery. A contradictory probe or a model
 * change resets the device's identity in the context. Keys missing from the latest enumeration are
 * removed from the context and the cache, and every enumerated device is disposed before the lock
 * is released.
 */
using global::Core;
using global::Localization;
using global::BatteryProtocol;
using global::DeviceProfiles;
using global::EasyBluetooth.Models;
using global::EasyBluetooth.Services;
using global::EasyBluetooth.Services.Providers;
using global::App.Devices;
using global::Devices;
using global::Battery.Plugins;
using DeviceReport = Devices.DeviceReport;
using BatteryState = Devices.BatteryState;

namespace App.Codecs;

/// <summary>
/// Gravastar HID 设备电量刷新
/// </summary>
internal sealed class DeviceBatteryRefresher
{
	/// <summary>
	/// State kept for each physical key between refreshes. Model stays null until a probe reports
	/// one. Battery is only stored while Model is set, and Model is never cleared on an existing
	/// entry, so a Battery value always comes with a Model.
	/// </summary>
	private sealed class CacheEntry
	{
		public required string DeviceId;

		public KeyBinding Model;

		public BatteryState? Battery;

		public DateTimeOffset? BatteryTimestamp;
	}

	/// <summary>
	/// Supplies the devices for each refresh. RefreshAsync disposes every returned device in its
	/// finally block, so returned instances should not be reused across calls.
	/// </summary>
	private Func<CancellationToken, Task<IReadOnlyList<PhysicalDevice>>> enumerateDevices;

	/// <summary>
	/// Clock passed to every prober and used to compute each group's probe deadline. It defaults to
	/// a TickWaiter.
	/// </summary>
	private readonly ITimeSource timeSource;

	/// <summary>
	/// Stamps BatteryTimestamp when a fresh reading arrives. It can be replaced through the
	/// constructor and defaults to DateTimeOffset.UtcNow.
	/// </summary>
	private readonly Func<DateTimeOffset> getUtcNow;

	/// <summary>
	/// A count of 1 lets only one RefreshAsync mutate the cache at a time, since Dictionary does
	/// not support concurrent writers.
	/// </summary>
	private readonly SemaphoreSlim syncLock;

	/// <summary>
	/// Uses the same case-insensitive comparer as the grouping in RefreshAsync, so keys differing
	/// only in case share one entry.
	/// </summary>
	private readonly Dictionary<string, CacheEntry> cache;

	public DeviceBatteryRefresher(Func<CancellationToken, Task<IReadOnlyList<PhysicalDevice>>> enumerate, ITimeSource clock = null, Func<DateTimeOffset> utcNow = null)
	{
		enumerateDevices = enumerate;
		timeSource = (clock ?? new TickWaiter());
		getUtcNow = (utcNow ?? (() => DateTimeOffset.UtcNow));
		syncLock = new SemaphoreSlim(1, 1);
		cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
	}

	/// <summary>
	/// RefreshAsync calls this with a placeholder role before a model is known and with the model
	/// key afterwards. A changed id therefore means a changed model.
	/// </summary>
	internal static string BuildKey(string physicalKey, string roleKey)
	{
		return StringTable.ud() + physicalKey + StringTable.VO() + roleKey;
	}

	/// <summary>
	/// Appends the vendor and product ids, both formatted with the same format string, to the
	/// physical key. IsTrackedDevice resolves using this composite key.
	/// </summary>
	internal static string BuildKeyFromIds(string physicalKey, int vendorId, int productId)
	{
		return $"{physicalKey}{StringTable.Vm()}{vendorId.ToString(StringTable.hW())}{StringTable.VN()}{productId.ToString(StringTable.hW())}";
	}

	/// <summary>
	/// Both checks must pass: the key must be tracked in the current DeviceScope, and the context
	/// must still resolve it for this plugin's role.
	/// </summary>
	internal static bool IsTrackedAndResolved(IBatteryProviderContext context, string physicalKey)
	{
		if (DeviceScope.IsTracked(physicalKey) && context.TryResolveDevice(StringTable.BcT(), physicalKey, StringTable.PZ(), out var _, out var _))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// The catalog check runs first, so unsupported vendor/product pairs never reach the scope or
	/// context lookups.
	/// </summary>
	internal static bool IsTrackedDevice(IBatteryProviderContext context, string physicalKey, int vendorId, int productId)
	{
		return DeviceCatalog3.IsSupported(vendorId, productId) && IsTrackedAndResolved(context, BuildKeyFromIds(physicalKey, vendorId, productId));
	}

	/// <summary>
	/// When roundId is given and the context already holds a level for that round, the device is
	/// not probed; otherwise it is probed and the round is notified afterwards.
	/// </summary>
	internal async Task RefreshAsync(IBatteryProviderContext context, int? roundId, CancellationToken ct)
	{
		// Checked before waiting on the lock, so a stopped refresh does not queue behind a running
		// one.
		ThrowIfStopped(ct);
		await syncLock.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		// Starts empty so the finally block has a list to dispose even if enumeration throws.
		IReadOnlyList<PhysicalDevice> devices = Array.Empty<PhysicalDevice>();
		try
		{
			// Checked again because the wait for the lock may have been long.
			ThrowIfStopped(ct);
			devices = await enumerateDevices(ct).ConfigureAwait(continueOnCapturedContext: false);
			// Several enumerated variants can share one physical key; grouping turns each physical
			// device into one unit. activeKeys is used afterwards to find stale cache entries.
			IGrouping<string, PhysicalDevice>[] groups = devices.GroupBy((PhysicalDevice m) => m.PhysicalKey, StringComparer.OrdinalIgnoreCase).ToArray();
			HashSet<string> activeKeys = groups.Select((IGrouping<string, PhysicalDevice> m) => m.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
			foreach (IGrouping<string, PhysicalDevice> group in groups)
			{
				ThrowIfStopped(ct);
				// Sorting by path makes variants[0] deterministic, so the same variant represents
				// the group on every refresh.
				PhysicalDevice[] variants = group.OrderBy((PhysicalDevice m) => m.Path, StringComparer.OrdinalIgnoreCase).ToArray();
				PhysicalDevice probeVariant = variants[0];
				if (!cache.TryGetValue(group.Key, out var state))
				{
					state = new CacheEntry { DeviceId = BuildKey(group.Key, StringTable.aZe()) };
					cache[group.Key] = state;
				}
				// Registers a candidate before any probing; while Model is null the candidate id
				// and name are null.
				RegisterCandidate(context, probeVariant, state);
				string resolvedId;
				string resolvedName;
				// If the context accepts a level for this round, only tracking is updated; no
				// probe, publish or notification happens for the group.
				if (roundId.HasValue && context.TryUpdateLevel(state.DeviceId, roundId.Value))
				{
					if (context.TryResolveDevice(StringTable.BcT(), group.Key, StringTable.PZ(), out resolvedId, out resolvedName))
					{
						DeviceScope.Track(group.Key);
					}
				}
				else
				{
					DeviceReport onlineScan;
					using (ProbeCache.LockKey(group.Key, ct))
					{
						ThrowIfStopped(ct);
						// The deadline is absolute and shared by all variants, e.g. a clock
						// reading of 10000 gives 13000.
						long timeoutMilliseconds = timeSource.Milliseconds + 3000L;
						onlineScan = ProbeVariants(context, variants, timeoutMilliseconds, ct);
					}
					// A contradiction, or a model key differing from the cached one, replaces the
					// entry with a fresh one. On a contradiction the group is skipped for this
					// call, so nothing is published or notified for it.
					if (onlineScan.Contradiction || (onlineScan.Model != null && state.Model != null && onlineScan.Model.Key != state.Model.Key))
					{
						ResetIdentity(context, probeVariant, state);
						state = new CacheEntry { DeviceId = BuildKey(group.Key, StringTable.aZe()) };
						cache[group.Key] = state;
						if (onlineScan.Contradiction)
						{
							continue;
						}
					}
					if (onlineScan.Model != null)
					{
						// If the context already maps this key to an id built for a different
						// model, that identity is reset first.
						if (context.TryResolveDevice(StringTable.BcT(), group.Key, StringTable.PZ(), out var existingId, out resolvedName) && existingId != BuildKey(group.Key, onlineScan.Model.Key))
						{
							ResetIdentity(context, probeVariant, state);
						}
						// The old id lets the context move the device's status from the
						// placeholder or previous id to the model-specific one.
						string oldDeviceId = state.DeviceId;
						state.Model = onlineScan.Model;
						state.DeviceId = BuildKey(group.Key, onlineScan.Model.Key);
						context.UpdateDeviceStatus(oldDeviceId, state.DeviceId, DeviceSource.Gravastar, onlineScan.Model.Name);
						// Registered again now that Model is set, so the candidate carries the
						// real id and name.
						RegisterCandidate(context, probeVariant, state);
						context.ApplyRegistry(new BatteryUpdate
						{
							PluginId = StringTable.BcT(),
							Source = DeviceSource.Gravastar,
							PhysicalKey = group.Key,
							VendorId = (ushort)probeVariant.VendorId,
							ProductId = (ushort)probeVariant.ProductId,
							RouteKey = BuildRouteKey(probeVariant),
							RoleKey = StringTable.PZ(),
							ModelKey = onlineScan.Model.Key,
							DisplayName = onlineScan.Model.Name,
							ConfirmedDeviceId = state.DeviceId,
							PromoteHistoricalIdentity = false
						});
					}
					// A fresh reading is stored only when a model is known, because PublishBattery
					// reads Model.Name.
					if (onlineScan.Battery.HasValue && state.Model != null)
					{
						state.Battery = onlineScan.Battery.Value;
						state.BatteryTimestamp = getUtcNow();
						PublishBattery(context, state, publishCache: false);
					}
					else if (state.Battery.HasValue)
					{
						// With no fresh reading, the last stored value is republished with
						// publishCache true.
						PublishBattery(context, state, publishCache: true);
					}
					else if (context.TryResolveDevice(StringTable.BcT(), group.Key, StringTable.PZ(), out var deviceId, out var displayName))
					{
						// With no model-backed battery, the entry adopts the id the context
						// already resolves, binds it, and publishes the device with level -1 and
						// the non-charging status.
						state.DeviceId = deviceId;
						CandidatePublisher.Bind(context, BuildRegistration(probeVariant, state), deviceId, displayName);
						context.UpsertDevice(displayName, deviceId, -1, StringTable.Qz(), DeviceSource.Gravastar, false, false, false, false, true, null);
					}
					// Tracking the key lets IsTrackedAndResolved recognise it later in the same
					// async flow.
					if (context.TryResolveDevice(StringTable.BcT(), group.Key, StringTable.PZ(), out resolvedId, out resolvedName))
					{
						DeviceScope.Track(group.Key);
					}
					if (roundId.HasValue)
					{
						context.NotifyBatteryLevel(state.DeviceId, roundId.Value);
					}
				}
			}
			ThrowIfStopped(ct);
			// Copied to an array first, because the dictionary cannot change while its Keys are
			// being enumerated. This is only reached when no group threw.
			string[] staleKeys = (from k in cache.Keys
				where !activeKeys.Contains(k)
				select k).ToArray();
			foreach (string item in staleKeys)
			{
				context.RemoveDevice(cache[item].DeviceId);
				cache.Remove(item);
			}
		}
		finally
		{
			// Each device is disposed in its own try, so one failure does not stop the rest;
			// failures are only logged.
			foreach (PhysicalDevice current in devices)
			{
				try
				{
					current.Dispose();
				}
				catch (Exception ex)
				{
					Logger.Warn(StringTable.CFc() + current.Path + StringTable.RI() + ex.Message, StringTable.buc(), StringTable.CFD());
				}
			}
			// Released last, after disposal, so the next refresh cannot start while devices are
			// still open.
			syncLock.Release();
		}
	}

	/// <summary>
	/// Dispatches on the family of variants[0], checking the families in order. Any pair outside
	/// families one to three goes to BatteryScanner. Each call creates a new prober bound to
	/// timeSource.
	/// </summary>
	private DeviceReport ProbeVariants(IBatteryProviderContext context, IReadOnlyList<PhysicalDevice> variants, long timeoutMilliseconds, CancellationToken ct)
	{
		PhysicalDevice probeVariant = variants[0];
		if (DeviceCatalog3.IsFamilyOne(probeVariant.VendorId, probeVariant.ProductId))
		{
			return new DeviceSession(timeSource).ProbeDevices(variants, timeoutMilliseconds, ct);
		}
		if (DeviceCatalog3.IsFamilyTwo(probeVariant.VendorId, probeVariant.ProductId))
		{
			return new BatteryReader2(timeSource).Read(variants, timeoutMilliseconds, ct);
		}
		if (DeviceCatalog3.IsFamilyThree(probeVariant.VendorId, probeVariant.ProductId))
		{
			bool confirmed = false;
			// Only for product 4204, the prober is told whether the context resolves this key
			// under the aea() plugin id rather than BcT().
			if (probeVariant.ProductId == 4204)
			{
				confirmed = context.TryResolveDevice(StringTable.aea(), probeVariant.PhysicalKey, StringTable.PZ(), out var _, out var _);
			}
			return new ReportProber(timeSource).ProbeDevices(variants, timeoutMilliseconds, ct, true, confirmed);
		}
		return new BatteryScanner(timeSource).ScanBattery(variants, timeoutMilliseconds, ct);
	}

	/// <summary>
	/// Uses the same prefix and separator as BuildKey, with both ids formatted alike.
	/// </summary>
	private static string BuildRouteKey(PhysicalDevice variant)
	{
		return $"{StringTable.ud()}{variant.VendorId.ToString(StringTable.hW())}{StringTable.VO()}{variant.ProductId.ToString(StringTable.hW())}";
	}

	/// <summary>
	/// CandidateDeviceId, CandidateDisplayName and ModelKey stay null until a model is known, so a
	/// placeholder id is never offered as a candidate.
	/// </summary>
	private static DeviceRegistration BuildRegistration(PhysicalDevice probeVariant, CacheEntry state)
	{
		return new DeviceRegistration
		{
			PluginId = StringTable.BcT(),
			Source = DeviceSource.Gravastar,
			PhysicalKey = probeVariant.PhysicalKey,
			VendorId = (ushort)probeVariant.VendorId,
			ProductId = (ushort)probeVariant.ProductId,
			RouteKey = BuildRouteKey(probeVariant),
			RoleKey = StringTable.PZ(),
			MatchType = MatchKind.a,
			CandidateDeviceId = ((state.Model != null) ? state.DeviceId : null),
			CandidateDisplayName = state.Model?.Name,
			ModelKey = state.Model?.Key,
			AllowVidPidFallback = false,
			PromoteHistoricalIdentity = false
		};
	}

	private static void RegisterCandidate(IBatteryProviderContext context, PhysicalDevice probeVariant, CacheEntry state)
	{
		CandidatePublisher.Bind(context, BuildRegistration(probeVariant, state), null, null);
	}

	/// <summary>
	/// Removes the id the context currently resolves and re-registers the key with no candidate and
	/// InvalidateHistoricalIdentity set. It then removes the cached id; callers replace the entry
	/// afterwards.
	/// </summary>
	private static void ResetIdentity(IBatteryProviderContext context, PhysicalDevice probeVariant, CacheEntry state)
	{
		if (context.TryResolveDevice(StringTable.BcT(), probeVariant.PhysicalKey, StringTable.PZ(), out var value, out var _))
		{
			context.RemoveDevice(value);
		}
		context.RegisterDevice(new DeviceRegistration
		{
			PluginId = StringTable.BcT(),
			Source = DeviceSource.Gravastar,
			PhysicalKey = probeVariant.PhysicalKey,
			VendorId = (ushort)probeVariant.VendorId,
			ProductId = (ushort)probeVariant.ProductId,
			RouteKey = BuildRouteKey(probeVariant),
			RoleKey = StringTable.PZ(),
			MatchType = MatchKind.a,
			CandidateDeviceId = null,
			CandidateDisplayName = null,
			ModelKey = null,
			InvalidateHistoricalIdentity = true,
			AllowVidPidFallback = false,
			PromoteHistoricalIdentity = false
		});
		context.RemoveDevice(state.DeviceId);
	}

	/// <summary>
	/// Relies on Battery and Model both being set; see CacheEntry. The publishCache flag fills two
	/// of the upsert's boolean arguments.
	/// </summary>
	private static void PublishBattery(IBatteryProviderContext context, CacheEntry state, bool publishCache)
	{
		BatteryState battery = state.Battery.Value;
		context.UpsertDevice(state.Model.Name, state.DeviceId, battery.Percent, (battery.Charging ? StringTable.qA() : StringTable.Qz()), DeviceSource.Gravastar, false, publishCache, false, battery.Charging, publishCache, state.BatteryTimestamp);
	}

	/// <summary>
	/// Throws on cancellation, or when PauseGate disallows work; it is called at each checkpoint of
	/// RefreshAsync.
	/// </summary>
	private static void ThrowIfStopped(CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		PauseGate.ThrowIfDisallowed();
	}
}
