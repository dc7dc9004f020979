/*
 * Polls battery levels of HID devices from an injected enumeration delegate and reports them
 * through an IBatteryProviderContext. RefreshAsync is serialised by a semaphore. It keeps
 * catalog-known devices, groups them by physical key and then by vendor/product, and reads each
 * model once through ReportScanner within a 3-second ScanBudget per physical device, or hands
 * streaming models to long-lived HidReportStream instances. Per-slot DeviceEntry records keep
 * identity and the last reading between refreshes; they and the streams are shared with stream
 * callbacks and touched only under _sync. Vanished routes lose their entries and streams, and
 * handles that no stream owns are disposed after each refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;

namespace Devices2;

internal sealed class BatteryPoller : IDisposable
{
	private Func<CancellationToken, Task<IReadOnlyList<IHidDevice>>> _enumerate;
	/// <summary>
	/// Allows one RefreshAsync at a time. It is released in the finally block only after the wait
	/// has succeeded, so a cancelled wait never releases it.
	/// </summary>
	private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);
	/// <summary>
	/// Guards _entries, _streams and _disposed, including from HidReportStream callbacks that run
	/// outside RefreshAsync.
	/// </summary>
	private readonly object _sync = new();
	/// <summary>
	/// Keyed case-insensitively by LookupKey (route key plus slot); entries survive between
	/// refreshes until their route vanishes from an enumeration.
	/// </summary>
	private readonly Dictionary<string, DeviceEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
	private readonly TimeProvider _timeProvider;
	/// <summary>
	/// Keyed by the LookupKey of a model's slot-0 entry, so each vendor/product pair on a physical
	/// device has at most one stream.
	/// </summary>
	private readonly Dictionary<string, HidReportStream> _streams = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Cancelled by Dispose; RefreshAsync links it into its own token so that an in-flight refresh
	/// stops.
	/// </summary>
	private readonly CancellationTokenSource _disposeCts = new();
	private bool _disposed;

	public BatteryPoller(Func<CancellationToken, Task<IReadOnlyList<IHidDevice>>> enumerate, TimeProvider? time = null)
	{
		_enumerate = enumerate;
		_timeProvider = time ?? TimeProvider.System;
	}

	/// <summary>
	/// When sampleTicks has a value it is forwarded to the context's level notifications, and
	/// devices that already hold readings are skipped for the round if the context accepts their
	/// levels. Cancellation from the caller or from Dispose surfaces as an exception from the wait,
	/// a CheckCancellation call or the enumeration.
	/// </summary>
	internal async Task RefreshAsync(IBatteryProviderContext context, int? sampleTicks, CancellationToken cancellationToken)
	{
		using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
		cancellationToken = linkedSource.Token;
		await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Starts empty so the finally block has nothing to dispose if the refresh returns or
		// throws before enumeration completes.
		IReadOnlyList<IHidDevice> devices = Array.Empty<IHidDevice>();
		try
		{
			ReportScanner.CheckCancellation(cancellationToken);
			if (_disposed)
			{
				return;
			}
			try
			{
				devices = await _enumerate(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// On enumeration failure every known entry is republished and then marked ended,
				// so consumers see all devices end instead of keeping stale levels; the entries
				// themselves are not removed.
				lock (_sync)
				{
					foreach (DeviceEntry value in _entries.Values)
					{
						PublishCandidate(context, value);
						PublishEnded(context, value);
					}
				}
				EasyBluetooth.Services.Logger.Warn("Corsair provider enumeration failed: " + ex.Message);
				return;
			}
			// Only catalog-known devices take part; each group collects all interfaces that share
			// one PhysicalKey.
			IGrouping<string, IHidDevice>[] groups = devices
				.Where(candidate => DeviceCatalog2.IsKnown(candidate.ProductId, candidate.VendorId))
				.GroupBy(candidate => candidate.PhysicalKey, StringComparer.OrdinalIgnoreCase)
				.ToArray();
			// Physical keys seen this round; its count is used below to detect a single physical
			// device.
			HashSet<string> sourceDeviceIds = groups.Select(grouping => grouping.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
			// Route keys (physical:VVVV:PPPP) that still exist this round; streams and entries
			// outside this set are removed after the loop.
			HashSet<string> keptRouteKeys = groups.SelectMany(grouping => grouping).Select(BuildDeviceKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
			for (int index = 0; index < groups.Length; index++)
			{
				IGrouping<string, IHidDevice> deviceGroup = groups[index];
				ReportScanner.CheckCancellation(cancellationToken);
				// Each physical device gets a fresh 3000 ms budget, shared by all of its models
				// and interfaces.
				ScanBudget budget = new ScanBudget(_timeProvider);
				List<(IHidDevice, BatteryReading2)> readings = new List<(IHidDevice, BatteryReading2)>();
				// Lookup keys of entries skipped through TryUpdateLevel; the stale pass below must
				// not end them.
				HashSet<string> excludedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				bool singleConfirmed = false;
				foreach (IGrouping<(int, int), IHidDevice> modelGroup in deviceGroup.GroupBy(candidate => (candidate.VendorId, candidate.ProductId)))
				{
					IHidDevice first = modelGroup.First();
					bool hasProfile = DeviceCatalog2.HasProfile(first.ProductId, first.VendorId);
					lock (_sync)
					{
						if (hasProfile)
						{
							// Profiled receivers pre-register candidates for slots 1 through 31
							// before any read, so the context can resolve slot identities. Other
							// models use slot 0 with the catalog model.
							for (byte slot = 1; slot <= 31; slot++)
							{
								PublishCandidate(context, GetEntry(first, slot, null));
							}
						}
						else
						{
							PublishCandidate(context, GetEntry(first, 0, DeviceCatalog2.FindDevice(first.ProductId, first.VendorId)));
						}
					}
					// Streaming models are served by a background HidReportStream and take no part
					// in this group's one-shot read, readings list or stale check.
					if (DeviceCatalog2.GetFamily(first.ProductId, first.VendorId) == DeviceFamilies.Streaming)
					{
						StartStream(context, modelGroup.ToArray(), budget, cancellationToken);
						continue;
					}
					lock (_sync)
					{
						// Selects entries for this exact model that already hold a reading and a
						// confirmed id. If sampleTicks is given and the context accepts a level
						// update for every one of them, the hardware read is skipped and those
						// entries are protected from the stale pass. An empty set or any refusal
						// forces a read.
						DeviceEntry[] currentEntries = _entries.Values.Where(known => known.PhysicalKey == first.PhysicalKey && known.ProductId == first.ProductId && known.VendorId == first.VendorId && known.HasReading && known.ConfirmedDeviceId != null).ToArray();
						if (sampleTicks.HasValue && currentEntries.Length != 0 && currentEntries.All(known => context.TryUpdateLevel(known.ConfirmedDeviceId, sampleTicks.Value)))
						{
							foreach (DeviceEntry known in currentEntries)
							{
								excludedKeys.Add(known.LookupKey);
							}
							continue;
						}
					}
					// Interfaces are tried in path order until one returns any reading, identity
					// or slot mask. An interface that throws is logged and the next one is tried;
					// an exhausted budget stops the loop.
					foreach (IHidDevice device in modelGroup.OrderBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase))
					{
						ReportScanner.CheckCancellation(cancellationToken);
						if (budget.Remaining == 0)
						{
							break;
						}
						try
						{
							ReadingBatch readResult = new ReportScanner(_timeProvider).ReadDevice(device, budget, cancellationToken);
							lock (_sync)
							{
								foreach (KeyValuePair<byte, DeviceDefinition> identity in readResult.Identities)
								{
									// A slot is reset first when its identity is null, its model
									// key changes or its display name changes. The reset
									// invalidates the old registration and removes the old device
									// id before the new identity is recorded.
									DeviceEntry identityEntry = GetEntry(device, identity.Key, null);
									if (identity.Value == null || (identityEntry.Model != null && identityEntry.Model.Key != identity.Value.Key) || (identityEntry.DisplayName != null && !string.Equals(identityEntry.DisplayName, identity.Value.Name, StringComparison.OrdinalIgnoreCase)))
									{
										ResetEntry(context, identityEntry);
									}
									identityEntry.Model = identity.Value;
									if (identity.Value != null)
									{
										identityEntry.ConfirmedDeviceId = DeviceCatalog2.FormatKey(identityEntry.PhysicalKey, identityEntry.RoleKey, identity.Value);
										identityEntry.DisplayName = identity.Value.Name;
										PublishCandidate(context, identityEntry);
									}
								}
							}
							readings.AddRange(readResult.Readings.Select(reading => (device, reading)));
							// Always true for models without a profile. For receivers it needs
							// exactly one connected slot, ignoring bit 0, and exactly one
							// identity; for example, a mask of 0b0110 has two slots and gives
							// false. Each interface read without an exception overwrites it.
							singleConfirmed = ((!hasProfile) ? true : (readResult.ConnectedSlots.HasValue && BitOperations.PopCount(readResult.ConnectedSlots.Value & 0xFFFFFFFEu) == 1 && readResult.Identities.Count == 1));
							if (readResult.Readings.Count > 0 || readResult.Identities.Count > 0 || readResult.ConnectedSlots.HasValue)
							{
								break;
							}
						}
						catch (Exception ex2) when (ex2 is not OperationCanceledException)
						{
							EasyBluetooth.Services.Logger.Warn($"Corsair Marquee enumeration failed for {device.PhysicalKey} at {device.Path}: 0x{ex2.HResult:X8} {ex2.Message}");
						}
					}
				}
				lock (_sync)
				{
					if (sourceDeviceIds.Count == 1 && readings.Count == 1 && singleConfirmed)
					{
						(IHidDevice, BatteryReading2) onlyReading = readings[0];
						if (onlyReading.Item2.Model.Name == "Corsair device")
						{
							DeviceEntry onlyEntry = GetEntry(onlyReading.Item1, onlyReading.Item2.Slot, onlyReading.Item2.Model);
							context.UpdateDeviceStatus(K100Protocol.ReadDeviceInfo(), DeviceCatalog2.FormatKey(onlyEntry.PhysicalKey, onlyEntry.RoleKey, onlyReading.Item2.Model), DeviceSource.Corsair, onlyReading.Item2.Model.Name);
						}
					}
					// Readings are applied only after all models of the physical device have been
					// scanned, still under _sync.
					foreach (var item in readings)
					{
						ApplyReading(context, item.Item1, item.Item2, sampleTicks);
					}
					// Ends each entry of this physical device that produced no reading, was not
					// skipped through TryUpdateLevel and is not streaming. When sampleTicks is
					// given, the entry's confirmed id also gets a level notification.
					HashSet<string> seenKeys = readings.Select(pair => BuildEntryKey(pair.Item1, pair.Item2.Slot)).ToHashSet(StringComparer.OrdinalIgnoreCase);
					foreach (DeviceEntry staleEntry in _entries.Values.Where(known => known.PhysicalKey == deviceGroup.Key && !seenKeys.Contains(known.LookupKey) && !excludedKeys.Contains(known.LookupKey) && known.Model?.Family != DeviceFamilies.Streaming))
					{
						PublishEnded(context, staleEntry);
						if (sampleTicks.HasValue && staleEntry.ConfirmedDeviceId != null)
						{
							context.NotifyBatteryLevel(staleEntry.ConfirmedDeviceId, sampleTicks.Value);
						}
					}
				}
			}
			ReportScanner.CheckCancellation(cancellationToken);
			lock (_sync)
			{
				// Streams whose endpoint left the enumeration are disposed and forgotten before
				// their entries are removed.
				KeyValuePair<string, HidReportStream>[] staleStreams = _streams.Where(pair => !keptRouteKeys.Contains(pair.Value.EndpointKey)).ToArray();
				foreach (KeyValuePair<string, HidReportStream> staleStream in staleStreams)
				{
					staleStream.Value.Dispose();
					_streams.Remove(staleStream.Key);
				}
				// Entries whose route no longer exists are dropped without an Ended publish.
				// Entries of still-present routes stay even when they were not read.
				KeyValuePair<string, DeviceEntry>[] staleEntries = _entries.Where(pair => !keptRouteKeys.Contains(pair.Value.RouteKey)).ToArray();
				foreach (KeyValuePair<string, DeviceEntry> staleEntry in staleEntries)
				{
					_entries.Remove(staleEntry.Key);
				}
			}
			HashSet<string> confirmedDeviceIds;
			// Confirmed ids are collected under _sync, but the awaited context call happens
			// outside the lock.
			lock (_sync)
			{
				confirmedDeviceIds = _entries.Values
					.Where(known => known.ConfirmedDeviceId != null)
					.Select(known => known.ConfirmedDeviceId)
					.ToHashSet(StringComparer.OrdinalIgnoreCase);
			}
			await context.RefreshSourceAsync(DeviceSource.Corsair, confirmedDeviceIds).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			lock (_sync)
			{
				// Devices owned by a running stream stay open; every other enumerated handle is
				// disposed here, including on failure or cancellation.
				foreach (IHidDevice enumerated in devices)
				{
					if (!_streams.Values.Any(stream => stream.Owns(enumerated)))
					{
						enumerated.Dispose();
					}
				}
			}
			_refreshGate.Release();
		}
	}

	/// <summary>
	/// Runs entirely under _sync, using slot 0 of the first interface as the entry. A running
	/// stream that saw a frame within the last two minutes is only republished. Otherwise the
	/// stream is replaced, unless the budget is spent, in which case the entry is ended and the old
	/// stream is left as is. Interfaces are tried in order until one starts; if none does, the
	/// entry is ended.
	/// </summary>
	private void StartStream(IBatteryProviderContext context, IReadOnlyList<IHidDevice> devices, ScanBudget budget, CancellationToken cancellationToken)
	{
		lock (_sync)
		{
			IHidDevice first = devices[0];
			DeviceEntry entry = GetEntry(first, 0, DeviceCatalog2.FindDevice(first.ProductId, first.VendorId));
			PublishCandidate(context, entry);
			string streamKey = entry.LookupKey;
			if (_streams.TryGetValue(streamKey, out HidReportStream existing))
			{
				if (existing.Running && _timeProvider.GetUtcNow() - existing.LastFrame < TimeSpan.FromMinutes(2d))
				{
					existing.Republish(context);
					return;
				}
				ReportScanner.CheckCancellation(cancellationToken);
				if (budget.Remaining == 0)
				{
					PublishEnded(context, entry);
					return;
				}
				existing.Dispose();
				_streams.Remove(streamKey);
			}
			foreach (IHidDevice device in devices)
			{
				ReportScanner.CheckCancellation(cancellationToken);
				if (budget.Remaining == 0)
				{
					break;
				}
				try
				{
					ReportExchange exchange = ReportScanner.SelectInterface(device, DeviceFamilies.Streaming);
					if (exchange is null)
					{
						continue;
					}
					// The callback rechecks under _sync that the poller is live and that this
					// stream is still the registered owner of the device, so readings from a
					// replaced or disposed stream are dropped. Stream readings pass null
					// sampleTicks.
					HidReportStream stream = new HidReportStream(device, exchange, _timeProvider, context, (readingContext, reading) =>
					{
						lock (_sync)
						{
							if (_disposed || !_streams.TryGetValue(streamKey, out HidReportStream current) || !current.Owns(device))
							{
								return;
							}
							ApplyReading(readingContext, device, reading, null);
						}
					});
					// Registered before Start so the callback can find it. If Start throws, the
					// entry is removed and the stream disposed before a non-cancellation exception
					// reaches the catch below, which logs it and moves on to the next interface.
					_streams[streamKey] = stream;
					try
					{
						stream.Start(cancellationToken);
					}
					catch
					{
						_streams.Remove(streamKey);
						stream.Dispose();
						throw;
					}
					return;
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					if (_streams.Remove(streamKey, out HidReportStream failed))
					{
						failed.Dispose();
					}
					EasyBluetooth.Services.Logger.Warn($"Corsair stream start failed at {device.Path}: 0x{ex.HResult:X8} {ex.Message}");
				}
			}
			PublishEnded(context, entry);
		}
	}

	/// <summary>
	/// Returns the existing entry for this route and slot unchanged, ignoring model. A new entry
	/// gets a role key that is a fixed name, with the slot number appended for profiled receivers.
	/// When model is non-null, the new entry also gets a confirmed id and a display name.
	/// </summary>
	private DeviceEntry GetEntry(IHidDevice device, byte slot, DeviceDefinition model)
	{
		string lookupKey = BuildEntryKey(device, slot);
		if (!_entries.TryGetValue(lookupKey, out var value))
		{
			string roleKey = ((!DeviceCatalog2.HasProfile(device.ProductId, device.VendorId)) ? "Corsair device" : ("Corsair device " + slot));
			value = new DeviceEntry
			{
				LookupKey = lookupKey,
				PhysicalKey = device.PhysicalKey,
				RouteKey = BuildDeviceKey(device),
				ProductId = device.ProductId,
				VendorId = device.VendorId,
				Slot = slot,
				RoleKey = roleKey,
				Model = model
			};
			if (model != null)
			{
				value.ConfirmedDeviceId = DeviceCatalog2.FormatKey(device.PhysicalKey, roleKey, model);
				value.DisplayName = model.Name;
			}
			_entries[lookupKey] = value;
		}
		return value;
	}

	internal static string BuildDeviceKey(IHidDevice device)
	{
		// Builds the route key: for example, PhysicalKey "P", VendorId 0x12AB and ProductId 0x34
		// give "P:12AB:0034".
		return $"{device.PhysicalKey}:{device.VendorId:X4}:{device.ProductId:X4}";
	}

	private static string BuildEntryKey(IHidDevice device, byte slot)
	{
		// Appends the slot, so "P:12AB:0034" with slot 3 gives "P:12AB:0034:3"; this is the
		// DeviceEntry LookupKey.
		return $"{BuildDeviceKey(device)}:{slot}";
	}

	/// <summary>
	/// Registrations for profiled receivers carry no model key and match by route and role. Other
	/// models send their catalog key with MatchKind.Missing. The route key here omits the physical
	/// key.
	/// </summary>
	private static global::BatteryProtocol.DeviceRegistration BuildRegistration(DeviceEntry entry)
	{
		return new global::BatteryProtocol.DeviceRegistration
		{
			PluginId = "2d5ec9c5-8aa5-4198-8653-2e5b268e24ee",
			Source = DeviceSource.Corsair,
			PhysicalKey = entry.PhysicalKey,
			VendorId = (ushort)entry.VendorId,
			ProductId = (ushort)entry.ProductId,
			RouteKey = $"{entry.VendorId:X4}:{entry.ProductId:X4}",
			RoleKey = entry.RoleKey,
			ModelKey = ((!DeviceCatalog2.HasProfile(entry.ProductId, entry.VendorId)) ? entry.Model?.Key : null),
			CandidateDeviceId = entry.ConfirmedDeviceId,
			CandidateDisplayName = entry.DisplayName,
			MatchType = ((!DeviceCatalog2.HasProfile(entry.ProductId, entry.VendorId)) ? global::BatteryProtocol.MatchKind.Missing : global::BatteryProtocol.MatchKind.RouteAndRole),
			AllowVidPidFallback = false
		};
	}

	private static void PublishCandidate(IBatteryProviderContext context, DeviceEntry entry)
	{
		// Publishes the registration. Then, if the entry still lacks a confirmed id, it asks the
		// context to resolve one by physical key and role key and adopts the returned id and name.
		global::DeviceProfiles.CandidatePublisher.Publish(context, BuildRegistration(entry), entry.ConfirmedDeviceId, entry.DisplayName);
		if (entry.ConfirmedDeviceId == null && context.TryResolveDevice("2d5ec9c5-8aa5-4198-8653-2e5b268e24ee", entry.PhysicalKey, entry.RoleKey, out string deviceId, out string displayName))
		{
			entry.ConfirmedDeviceId = deviceId;
			entry.DisplayName = displayName;
		}
	}

	private static void PublishEnded(IBatteryProviderContext context, DeviceEntry entry)
	{
		// Nothing is published until both id and name are known, so entries that were never
		// identified end silently.
		if (entry.ConfirmedDeviceId != null && entry.DisplayName != null)
		{
			global::Core.BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, entry.DisplayName, entry.ConfirmedDeviceId, DeviceSource.Corsair, "Ended");
		}
	}

	/// <summary>
	/// Re-registers with InvalidateHistoricalIdentity and removes any confirmed device from the
	/// context. It then clears identity, reading and charging state so the entry starts over.
	/// </summary>
	private static void ResetEntry(IBatteryProviderContext context, DeviceEntry entry)
	{
		global::BatteryProtocol.DeviceRegistration registration = BuildRegistration(entry) with { InvalidateHistoricalIdentity = true };
		context.RegisterDevice(registration);
		if (entry.ConfirmedDeviceId != null)
		{
			context.RemoveDevice(entry.ConfirmedDeviceId);
		}
		entry.ConfirmedDeviceId = (entry.DisplayName = null);
		entry.Model = null;
		entry.HasReading = false;
		entry.IsCharging = false;
	}

	/// <summary>
	/// When the model changes, moves an existing confirmed id to the new one through
	/// UpdateDeviceStatus. It then records the reading on the entry and sends, in this order, the
	/// registry update, the upsert and, when sampleTicks is given, a level notification.
	/// </summary>
	private void ApplyReading(IBatteryProviderContext context, IHidDevice device, BatteryReading2 reading, int? sampleTicks)
	{
		DeviceEntry entry = GetEntry(device, reading.Slot, reading.Model);
		string deviceId = DeviceCatalog2.FormatKey(entry.PhysicalKey, entry.RoleKey, reading.Model);
		if (entry.ConfirmedDeviceId != null && entry.ConfirmedDeviceId != deviceId)
		{
			context.UpdateDeviceStatus(entry.ConfirmedDeviceId, deviceId, DeviceSource.Corsair, reading.Model.Name);
		}
		entry.Model = reading.Model;
		entry.ConfirmedDeviceId = deviceId;
		entry.DisplayName = reading.Model.Name;
		// For Marquee devices, a lower percent while charging both before and now is treated as
		// stale. For example, a last value of 80 and a new value of 78 while charging keeps 80 and
		// its sample time, and the upsert is flagged as retained.
		bool staleRetained = reading.Model.Family == DeviceFamilies.Marquee
			&& reading.Charging.GetValueOrDefault()
			&& entry.HasReading
			&& entry.IsCharging
			&& reading.Percent < entry.LastPercent;
		if (!staleRetained)
		{
			entry.LastPercent = reading.Percent;
			entry.SampleTime = reading.SampleTime;
		}
		entry.HasReading = true;
		bool? charging = reading.Charging;
		// A reading with unknown charging keeps the previous charging state.
		entry.IsCharging = ((!charging.HasValue) ? entry.IsCharging : charging.GetValueOrDefault());
		PublishCandidate(context, entry);
		global::BatteryProtocol.BatteryUpdate update = new global::BatteryProtocol.BatteryUpdate();
		update.PluginId = "2d5ec9c5-8aa5-4198-8653-2e5b268e24ee";
		update.Source = DeviceSource.Corsair;
		update.PhysicalKey = entry.PhysicalKey;
		update.VendorId = (ushort)entry.VendorId;
		update.ProductId = (ushort)entry.ProductId;
		update.RouteKey = $"{entry.VendorId:X4}:{entry.ProductId:X4}";
		update.RoleKey = entry.RoleKey;
		update.ModelKey = reading.Model.Key;
		update.DisplayName = reading.Model.Name;
		update.ConfirmedDeviceId = deviceId;
		context.ApplyRegistry(update);
		context.UpsertDevice(reading.Model.Name, deviceId, entry.LastPercent, entry.IsCharging ? "Charging" : "Discharging", DeviceSource.Corsair, false, false, false, entry.IsCharging, staleRetained, entry.SampleTime);
		if (sampleTicks.HasValue)
		{
			context.NotifyBatteryLevel(deviceId, sampleTicks.Value);
		}
		EasyBluetooth.Services.Logger.Info($"Corsair Marquee model={entry.DisplayName} physical={entry.PhysicalKey} role={entry.RoleKey} raw={reading.Raw} percent={entry.LastPercent} charging={reading.Charging?.ToString() ?? "unknown"} marquee={reading.Model.Family == DeviceFamilies.Marquee} sample={entry.SampleTime:O}");
	}

	/// <summary>
	/// Idempotent. Under _sync it cancels the dispose token so a running refresh stops and disposes
	/// all streams, so stream callbacks see _disposed.
	/// </summary>
	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed)
			{
				return;
			}
			_disposed = true;
			_disposeCts.Cancel();
			foreach (HidReportStream item in _streams.Values)
			{
				item.Dispose();
			}
			_streams.Clear();
		}
	}

	/// <summary>
	/// Per-slot state kept across refreshes; identity fields stay null until the catalog, the
	/// context or a reading confirms them.
	/// </summary>
	private sealed class DeviceEntry
	{
		internal required string LookupKey;
		internal required string PhysicalKey;
		internal required string RouteKey;
		internal required string RoleKey;
		internal int VendorId;
		internal int ProductId;
		internal int LastPercent;
		internal byte Slot;
		internal DeviceDefinition Model;
		internal string ConfirmedDeviceId;
		internal string DisplayName;
		internal bool HasReading;
		internal bool IsCharging;
		internal DateTimeOffset SampleTime;
	}
}
