/*
 * Finds supported USB HID devices, groups them and probes each group for battery status, then
 * pushes the resulting reports into a provider context. CollectBatteryNamesAsync holds scanLock
 * for a whole scan. It fetches container GUIDs first, then runs CollectBatteryNames on a worker
 * thread with a name selector built from those GUIDs. CollectBatteryNames keeps one
 * EweadnDeviceTracker per (name, vendor, product) key in trackers across scans, sends each group
 * down one of three probe paths and applies the report to that tracker. Trackers whose key is
 * absent from the current scan are cleared and dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;
using App.Interop;
using Battery.Plugins;
using Core;
using Devices;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;
using UsbCapture;
using DeviceRecord2 = Devices.DeviceRecord2;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace Protocol;

internal sealed class HidBatteryScanner
{
	/// <summary>
	/// Held by CollectBatteryNamesAsync for a whole scan, so two scans started through it never
	/// mutate the trackers dictionary at the same time.
	/// </summary>
	private readonly SemaphoreSlim scanLock = new SemaphoreSlim(1, 1);

	/// <summary>
	/// Uses the same key as the grouping in CollectBatteryNames, so a tracker's state carries over
	/// between scans while its group keeps appearing.
	/// </summary>
	private readonly Dictionary<(string, int, int), EweadnDeviceTracker> trackers = new Dictionary<(string, int, int), EweadnDeviceTracker>();

	/// <summary>
	/// Returns, case-insensitively, only the names of legacy primary devices whose tracker reports
	/// them as known; the other two probe paths never add a name.
	/// </summary>
	internal IReadOnlySet<string> CollectBatteryNames(IBatteryProviderContext context, IEnumerable<HidDevice> devices, Func<HidDevice, string> productNameSelector, int? levelHint, CancellationToken cancellationToken)
	{
		HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Devices matching any of the four lookup tables are kept. For example, three HID
		// interfaces that share a resolved name, vendor and product form one key holding a
		// three-element array.
		Dictionary<(string, int, int), HidDevice[]> devicesByKey = devices
			.Where((HidDevice device) => BatteryProtocol2.IsKnownDevice(device.VendorID, device.ProductID) || ProbeDevices.LookupReportKind(device.VendorID, device.ProductID).HasValue || ProductCatalog.IsKnownProductCode(device.VendorID, device.ProductID) || Eweadn.IsSupported(device.VendorID, device.ProductID))
			.GroupBy((HidDevice device) => (productNameSelector(device), device.VendorID, device.ProductID))
			.ToDictionary((IGrouping<(string, int, int), HidDevice> group) => group.Key, (IGrouping<(string, int, int), HidDevice> group) => group.ToArray());
		foreach (KeyValuePair<(string, int, int), HidDevice[]> entry in devicesByKey)
		{
			(string Name, int VendorId, int ProductId) key = entry.Key;
			HidDevice[] group = entry.Value;
			// Lets a cancellation or a closed PauseGate stop the scan between groups.
			ThrowIfCancelled(cancellationToken);
			// A tracker is created the first time a key is seen; ApplyCandidate still runs on
			// every scan.
			if (!trackers.TryGetValue(key, out EweadnDeviceTracker tracker))
			{
				trackers.Add(key, tracker = new EweadnDeviceTracker(key.Name, (ushort)key.VendorId, (ushort)key.ProductId));
			}
			tracker.ApplyCandidate(context);
			// The branches are tested in order, so a device known both to ProbeDevices and to
			// Eweadn takes the ProbeDevices path.
			ProbeDevices.ReportKind? reportKind = ProbeDevices.LookupReportKind(key.VendorId, key.ProductId);
			if (reportKind.HasValue)
			{
				ProbeDevices.ReportKind kind = reportKind.Value;
				BatteryReports.DeviceReport report = Probe(group, key.Name, tracker.PreferredPath, cancellationToken, (HidDevice device) => ProbeDevices.EnumerateMatchingItems(device.GetReportDescriptor(), kind), (PhysicalDevice probeDevice, DeviceRecord2 item, ITimeSource time, long deadline) => ProbeDevices.ReadBatteryState(probeDevice, kind, item.Id, time, deadline, cancellationToken));
				// Re-checked after probing so that a cancelled scan does not apply a report to the
				// tracker.
				cancellationToken.ThrowIfCancellationRequested();
				tracker.ApplyReport(context, report, levelHint);
			}
			else if (Eweadn.IsSupported(key.VendorId, key.ProductId) || ProductCatalog.IsPrimaryProductCode(key.VendorId, key.ProductId))
			{
				// If a key matches both Eweadn and the primary product codes, it is handled as a
				// receiver.
				bool isReceiver = Eweadn.IsSupported(key.VendorId, key.ProductId);
				BatteryReports.DeviceReport report = Probe(group, key.Name, tracker.PreferredPath, cancellationToken, delegate(HidDevice device)
				{
					if (!isReceiver)
					{
						return ProductCatalog.EnumerateFeatureReports(device.GetReportDescriptor(), device.ProductID, GetProductName(device));
					}
					return Eweadn.EnumerateReportSignatures(device.GetReportDescriptor());
				}, delegate(PhysicalDevice probeDevice, DeviceRecord2 item, ITimeSource time, long deadline)
				{
					if (!isReceiver)
					{
						return ProductCatalog.QueryBatteryLevel(probeDevice, item.Length, time, deadline, cancellationToken, tracker.NextRequestCount);
					}
					return Eweadn.ReadPresence(probeDevice, time, deadline, cancellationToken);
				});
				cancellationToken.ThrowIfCancellationRequested();
				tracker.ApplyReport(context, report, levelHint);
			}
			else
			{
				// Passed to ReadBatteries as isVendorScan, which selects the packet builder and
				// the reply parser.
				bool preferTransportOrder = BatteryProtocol2.MatchesDeviceIds(key.VendorId, key.ProductId);
				// Descriptors are read before the throttle check, so they are read on every scan
				// even when the query is skipped.
				BatteryReports.BatteryStatus2[] statuses = group.SelectMany((HidDevice device) => ReadBatteries(device, preferTransportOrder, cancellationToken)).ToArray();
				// While throttled, the group gets no report and no result entry, but its tracker
				// stays because the key is still present.
				if (tracker.NextQueryAt > Environment.TickCount64)
				{
					continue;
				}
				// X4 pads to four hex digits; vendor 1234, for example, prints as 04D2.
				string logPrefix = $"Querying ({key.VendorId:X4}:{key.ProductId:X4}) {key.Name}";
				bool isSlowDevice = BatteryProtocol2.MatchesAltDeviceIds(key.VendorId, key.ProductId);
				// Alternate-ID devices get a 9000 ms probe budget and all others 3000 ms, both
				// measured on Environment.TickCount64.
				BatteryReports.DeviceReport report = BatteryReports.RunProbe(statuses, tracker.PreferredPath, isSlowDevice ? 9000 : 3000, () => Environment.TickCount64, () => ThrowIfCancelled(cancellationToken), cancellationToken, delegate(string message)
				{
					Logger.Info(logPrefix + ") " + message, "HidDeviceQuery");
				});
				// The 500 ms hold-off is set only when this slow device actually produced
				// statuses.
				if (isSlowDevice && statuses.Length != 0)
				{
					tracker.NextQueryAt = Environment.TickCount64 + 500;
				}
				cancellationToken.ThrowIfCancellationRequested();
				tracker.ApplyReport(context, report, levelHint);
				if (PacketFormat.LegacyProtocol.IsPrimaryDevice(key.VendorId, key.ProductId) && tracker.IsKnown(context))
				{
					result.Add(key.Name);
				}
			}
		}
		ThrowIfCancelled(cancellationToken);
		(string, int, int)[] staleKeys = trackers.Keys.Where(((string, int, int) key) => !devicesByKey.ContainsKey(key)).ToArray();
		foreach (var staleKey in staleKeys)
		{
			// The context is cleared for the vanished device before its tracker is discarded.
			trackers[staleKey].ClearConfirmedDevice(context);
			trackers.Remove(staleKey);
		}
		return result;
	}

	/// <summary>
	/// Serialised per name through ProbeCache.LockKey. It collects (device, item) candidates from
	/// every device and queries them one by one within a shared 3000 ms budget. It returns the
	/// first status that is Foreign or has a Percent. Otherwise it returns the last status that
	/// carried a Model, or a default report.
	/// </summary>
	private static BatteryReports.DeviceReport Probe(HidDevice[] devices, string name, string preferredPath, CancellationToken cancellationToken, Func<HidDevice, IEnumerable<DeviceRecord2>> enumerateItems, Func<PhysicalDevice, DeviceRecord2, ITimeSource, long, BatteryProtocol2.BatteryStatus2> query)
	{
		using (ProbeCache.LockKey(name, cancellationToken))
		{
			List<(HidDevice, DeviceRecord2)> candidates = new List<(HidDevice, DeviceRecord2)>();
			// Ordering on a bool puts the preferred path first; the stable sort keeps the
			// remaining devices in their original order.
			foreach (HidDevice device in devices.OrderByDescending((HidDevice candidate) => candidate.DevicePath == preferredPath))
			{
				ThrowIfCancelled(cancellationToken);
				try
				{
					// Duplicate items from one device are removed. If a device fails to enumerate,
					// it is logged and adds no candidates.
					candidates.AddRange(enumerateItems(device).Distinct().Select((DeviceRecord2 item) => (device, item)));
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					Logger.Error($"Error reading report descriptor for \"{device.DevicePath}\" HResult=0x{ex.HResult:X8}: {ex.Message}", "HidDeviceQuery");
				}
			}
			TickWaiter waiter = new TickWaiter();
			long deadline = waiter.Milliseconds + 3000;
			BatteryReports.DeviceReport result = default(BatteryReports.DeviceReport);
			// The loop also stops once the deadline passes, even if candidates remain.
			for (int i = 0; i < candidates.Count && waiter.Milliseconds < deadline; i++)
			{
				var (device, item) = candidates[i];
				long now = waiter.Milliseconds;
				// Splits the remaining time evenly over the remaining candidates. With 4
				// candidates and 3000 ms, the first gets 750 ms. If that query returns after 200
				// ms, 2800 ms are left for 3 candidates, so the next slot gets 933 ms.
				long slotDeadline = now + (deadline - now) / (candidates.Count - i);
				try
				{
					using HidPhysicalDevice probeDevice = new HidPhysicalDevice(device, name);
					BatteryProtocol2.BatteryStatus2 status = query(probeDevice, item, waiter, slotDeadline);
					if (status.Foreign || status.Percent.HasValue)
					{
						return new BatteryReports.DeviceReport(status, device.DevicePath);
					}
					// A status with only a model is kept as a fallback, and a later one replaces
					// it.
					if (status.Model != null)
					{
						result = new BatteryReports.DeviceReport(status, device.DevicePath);
					}
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					Logger.Error($"Error querying \"{device.DevicePath}\" HResult=0x{ex.HResult:X8}: {ex.Message}", "HidDeviceQuery");
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Alternate-ID devices outside a vendor scan, and every vendor scan, build BatteryProtocol2
	/// output requests. All other devices go through ProductCatalog. Every status gets a factory
	/// that opens a fresh stream, and any non-cancellation error yields an empty array.
	/// </summary>
	private static BatteryReports.BatteryStatus2[] ReadBatteries(HidDevice device, bool isVendorScan, CancellationToken cancellationToken)
	{
		ThrowIfCancelled(cancellationToken);
		try
		{
			string devicePath = device.DevicePath;
			// The extended form requires a vendor scan, product ID 65273 and the vendor interface
			// marker in the path.
			bool isExtended = isVendorScan && device.ProductID == 65273 && devicePath.Contains(StringTable.VendorInterfaceMarker(), StringComparison.OrdinalIgnoreCase);
			ReportDescriptor reportDescriptor = device.GetReportDescriptor();
			int maxInputLength = device.GetMaxInputReportLength();
			if (!isVendorScan && !BatteryProtocol2.MatchesAltDeviceIds(device.VendorID, device.ProductID))
			{
				return ProductCatalog.EnumerateBatteryReports(reportDescriptor, devicePath, device.VendorID, device.ProductID, GetProductName(device), () => new HidStreamAdapter(device.Open(), maxInputLength)).ToArray();
			}
			BatteryProtocol2.OutputRequest[] requests = BatteryProtocol2.EnumerateOutputReports(reportDescriptor, isVendorScan, isExtended).ToArray();
			Logger.Info($"Found battery report(s) for \"{devicePath}\" with max input length {maxInputLength}, max output length {device.GetMaxOutputReportLength()}: {requests.Length}", "HidDeviceQuery");
			if (requests.Length == 0)
			{
				return Array.Empty<BatteryReports.BatteryStatus2>();
			}
			// The product name is read only for vendor scans, where the reply parser captures it.
			string productName = (isVendorScan ? GetProductName(device) : string.Empty);
			return requests.Select((BatteryProtocol2.OutputRequest request) => new BatteryReports.BatteryStatus2(devicePath, BatteryProtocol2.BuildOutputPacket(request, isVendorScan), request, isVendorScan ? new BatteryReports.ReplyParser((ReadOnlySpan<byte> data) => BatteryProtocol2.ParseHfdReport(device.ProductID, productName, data)) : new BatteryReports.ReplyParser(BatteryProtocol2.ParseCompactReport), () => new HidStreamAdapter(device.Open(), maxInputLength))).ToArray();
		}
		catch (Exception ex) when (!(ex is OperationCanceledException))
		{
			Logger.Error($"Error reading report descriptor for \"{device.DevicePath}\" HResult=0x{ex.HResult:X8}: {ex.Message}", "HidDeviceQuery");
			return Array.Empty<BatteryReports.BatteryStatus2>();
		}
	}

	private static string GetProductName(HidDevice device)
	{
		try
		{
			// A null product name becomes empty, and so does any failure other than cancellation.
			return device.GetProductName() ?? string.Empty;
		}
		catch (Exception ex) when (!(ex is OperationCanceledException))
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Checks the token first, then PauseGate, so a cancellation is reported ahead of a pause.
	/// </summary>
	private static void ThrowIfCancelled(CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		PauseGate.ThrowIfDisallowed();
	}

	/// <summary>
	/// Reads each report into a buffer sized to the device's maximum input length, then copies as
	/// much as fits into the caller's buffer.
	/// </summary>
	private sealed class HidStreamAdapter : BatteryReports.IReportChannel, IDisposable
	{
		private HidStream stream;

		private readonly byte[] readBuffer;

		public HidStreamAdapter(HidStream stream, int maxInputLength)
		{
			this.stream = stream;
			readBuffer = new byte[maxInputLength];
		}

		public void Write(byte[] data, int timeout)
		{
			stream.WriteTimeout = timeout;
			stream.Write(data);
		}

		public int Read(byte[] buffer, int timeout)
		{
			stream.ReadTimeout = timeout;
			try
			{
				// For example, a 65-byte report read into a 32-byte caller buffer copies and
				// returns 32, and the remaining bytes are dropped.
				int count = Math.Min(buffer.Length, stream.Read(readBuffer, 0, readBuffer.Length));
				readBuffer.AsSpan(0, count).CopyTo(buffer);
				return count;
			}
			catch (TimeoutException)
			{
				// A timeout is reported as zero bytes rather than as an exception.
				return 0;
			}
		}

		public void Dispose()
		{
			stream.Dispose();
		}
	}

	internal async Task<IReadOnlySet<string>> CollectBatteryNamesAsync(IBatteryProviderContext context, int? levelHint, CancellationToken cancellationToken)
	{
		// The wait happens before the try, so a cancelled wait throws without reaching the Release
		// in finally.
		await scanLock.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			ThrowIfCancelled(cancellationToken);
			// The GUIDs are fetched once per scan and captured by the name selector used to group
			// devices.
			Dictionary<string, Guid> containerIds = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// Task.Run moves the blocking HID I/O off the caller's thread; only devices passing
			// IsUsbDevice are scanned.
			return await Task.Run(() => CollectBatteryNames(context, DeviceList.Local.GetHidDevices().Where(DeviceScanner.IsUsbDevice), (HidDevice device) => DeviceScanner.ResolveDeviceKey(device, containerIds), levelHint, cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			scanLock.Release();
		}
	}
}
