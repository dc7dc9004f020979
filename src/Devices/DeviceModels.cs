/*
 * Finds D4X devices, directly and through gamepads and raw game controllers, then subscribes to
 * their incoming messages and queues valid frames per physical key. Initialize runs once behind
 * initLock, hooks add and remove events, and every later call replays its cached result. A channel
 * collects frames only after ResetChannel creates its ChannelState. TakeChannelSnapshot removes
 * that state, drains the queue and returns counts, and messages are then ignored until the next
 * reset. All maps share case-insensitive physical keys.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Windows.Gaming.Input;
using App.Controls;
using Localization;
using MelroLia.Devices;
using EasyBluetooth.Services;

namespace Devices;

internal static partial class DeviceModels
{
	/// <summary>
	/// Result kinds reported by TryRunOnDeviceThread; only Sent is treated as a plain success for
	/// logging.
	/// </summary>
	private enum SendOutcome
	{
		Sent,
		Queued,
		Failed,
		Dropped
	}

	private const int DefaultTimeoutMs = 5000;

	private static readonly object initLock;

	private static readonly object deviceLock;

	/// <summary>
	/// A key's presence here is what makes HandleMessageReceived record messages for that device.
	/// </summary>
	private static readonly ConcurrentDictionary<string, ChannelState> channelStates;

	private static bool initStarted;

	/// <summary>
	/// Set after the first flush, so later calls run Initialize but print nothing.
	/// </summary>
	private static bool logFlushed;

	private static bool initSucceeded;

	private static string initStatusText;

	private static bool VerboseProtocolLogs => AppSettings.EnableVerboseTrace;

	/// <summary>
	/// Attempt to initialise the MelroLia API.
	/// Returns true if the library registered cleanly.
	/// </summary>
	public static bool EnsureInitializedAndLog()
	{
		List<string> lines = new List<string>();
		bool initialized = Initialize(lines);
		// Only lines with the StringTable prefix pass unless verbose tracing is on.
		if (!logFlushed)
		{
			foreach (string line in lines)
			{
				if (line.StartsWith(StringTable.BEc(), StringComparison.Ordinal) || VerboseProtocolLogs)
				{
					Logger.Info(StringTable.BED() + line);
				}
			}
			logFlushed = true;
		}
		return initialized;
	}

	/// <summary>
	/// Enumerates D4X devices, gamepads and raw game controllers and returns the supported devices.
	/// </summary>
	public static IReadOnlyList<DeviceIdentity2> ScanDevices(out IReadOnlyList<string> log)
	{
		List<string> lines = new List<string>();
		lines.Add(StringTable.BEe() + BuildStatusReport());
		if (!Initialize(lines))
		{
			log = lines;
			return Array.Empty<DeviceIdentity2>();
		}
		// Keyed by physical key, so a device seen through more than one source keeps a single
		// entry, the one registered last.
		Dictionary<string, DeviceIdentity2> found = new Dictionary<string, DeviceIdentity2>(StringComparer.OrdinalIgnoreCase);
		// Each source has its own try block, so one failing enumeration still lets the others run.
		try
		{
			IReadOnlyList<D4XDevice> devices = D4XDevice.D4XDevices;
			lines.Add(StringTable.BEF() + devices.Count);
			foreach (D4XDevice device in devices)
			{
				RegisterDeviceWithLog(device, StringTable.BEf(), found, lines);
			}
		}
		catch (Exception ex)
		{
			lines.Add(StringTable.BEG() + DescribeException(ex));
		}
		try
		{
			IReadOnlyList<Gamepad> gamepads = Gamepad.Gamepads.ToList();
			lines.Add(StringTable.BEg() + gamepads.Count);
			foreach (Gamepad gamepad in gamepads)
			{
				RegisterGameController(gamepad, StringTable.BEH(), found, lines);
			}
		}
		catch (Exception ex)
		{
			lines.Add(StringTable.BEh() + DescribeException(ex));
		}
		try
		{
			IReadOnlyList<RawGameController> controllers = RawGameController.RawGameControllers.ToList();
			lines.Add(StringTable.BEI() + controllers.Count);
			foreach (RawGameController controller in controllers)
			{
				RegisterGameController(controller, StringTable.BEi(), found, lines);
			}
		}
		catch (Exception ex)
		{
			lines.Add(StringTable.BEJ() + DescribeException(ex));
		}
		// The same list object is returned, so the lines added below still reach the caller.
		log = lines;
		// The boolean key sorts matching devices first (true before false). For example, a device
		// with VendorId 13623 and ProductId 4100 comes before every other device, and ties are
		// ordered by InstanceId.
		List<DeviceIdentity2> result = found.Values.OrderByDescending((DeviceIdentity2 f) => f.VendorId == 13623 && f.ProductId == 4100).ThenBy((DeviceIdentity2 f) => f.InstanceId).ToList();
		lines.Add(StringTable.BEj() + string.Join(StringTable.VY(), result.Select((DeviceIdentity2 f) => f.PhysicalKey)));
		lines.Add(StringTable.BEK() + BuildStatusReport());
		return result;
	}

	/// <summary>
	/// Returns a human-readable status summary.
	/// </summary>
	public static string BuildStatusReport()
	{
		int queued = 0;
		// Sums the packets still waiting across every device queue.
		foreach (ConcurrentQueue<DevicePacket> queue in queuesByKey.Values)
		{
			queued += queue.Count;
		}
		return StringTable.BEk() + initSucceeded + StringTable.BEL() + initStarted + StringTable.WD() + initStatusText + StringTable.PB() + devicesByKey.Count + StringTable.BEl() + boundDevicesByKey.Count + StringTable.BEM() + queuesByKey.Count + StringTable.BEm() + queued + StringTable.BEN() + channelStates.Count;
	}

	public static bool SendToDevice(DeviceIdentity2 identity, byte reportId, byte[] payload, out string error)
	{
		error = string.Empty;
		// Fails right away if Initialize has never succeeded, and reports the stored status text.
		if (!initSucceeded)
		{
			error = StringTable.BEn() + initStatusText;
			return false;
		}
		try
		{
			if (!TryRunOnDeviceThread(StringTable.BEO(), () =>
			{
				identity.Device.SendMessage(payload, reportId);
				return true;
			}, out bool _, out SendOutcome outcome, out error))
			{
				return false;
			}
			// A queued or dropped send still returns true; it is only logged when verbose tracing
			// is on.
			if (outcome != SendOutcome.Sent && VerboseProtocolLogs)
			{
				Logger.Info(StringTable.BEo() + outcome + StringTable.BEP() + identity.PhysicalKey + StringTable.BEp() + reportId.ToString(StringTable.aBN()) + StringTable.aGA() + payload.Length);
			}
			return true;
		}
		catch (Exception ex)
		{
			error = DescribeException(ex);
			return false;
		}
	}

	public static bool TryDequeueMessage(DeviceIdentity2 identity, out DevicePacket packet)
	{
		packet = default(DevicePacket);
		// Returns false both for an unknown key and for an empty queue.
		if (!queuesByKey.TryGetValue(identity.PhysicalKey, out var queue))
		{
			return false;
		}
		return queue.TryDequeue(out packet);
	}

	public static void ResetChannel(DeviceIdentity2 identity)
	{
		// Old packets are drained before the fresh state is installed, so counts start at zero
		// with an empty queue.
		DrainQueue(identity.PhysicalKey);
		channelStates[identity.PhysicalKey] = new ChannelState();
	}

	public static FrameStatistics TakeChannelSnapshot(DeviceIdentity2 identity)
	{
		// Removing the state first stops further collection, because HandleMessageReceived ignores
		// keys with no state. If no state existed, only the drained count is reported.
		channelStates.TryRemove(identity.PhysicalKey, out var state);
		int drained = DrainQueue(identity.PhysicalKey);
		return state?.CreateSnapshot(drained) ?? new FrameStatistics(0, 0, drained, null);
	}

	private static bool Initialize(ICollection<string> log)
	{
		// Quick check outside the lock; the second check inside the lock handles two callers
		// racing on the first call.
		if (initStarted)
		{
			log.Add(StringTable.BEq() + initSucceeded + StringTable.WD() + initStatusText);
			log.Add(BuildDiagnosticsText());
			return initSucceeded;
		}
		lock (initLock)
		{
			if (initStarted)
			{
				log.Add(StringTable.BEq() + initSucceeded + StringTable.WD() + initStatusText);
				log.Add(BuildDiagnosticsText());
				return initSucceeded;
			}
			// Set before the attempt, so a failed initialisation is cached and never retried.
			initStarted = true;
			try
			{
				// Unsubscribing first keeps the handlers from being attached twice.
				D4XDevice.D4XDeviceAdded -= OnDeviceAdded;
				D4XDevice.D4XDeviceRemoved -= OnDeviceRemoved;
				D4XDevice.D4XDeviceAdded += OnDeviceAdded;
				D4XDevice.D4XDeviceRemoved += OnDeviceRemoved;
				// Reading the device list confirms the library responds; an exception here marks
				// initialisation as failed.
				int count = D4XDevice.D4XDevices.Count;
				initSucceeded = true;
				initStatusText = StringTable.BER() + count;
			}
			catch (Exception ex)
			{
				initSucceeded = false;
				initStatusText = DescribeException(ex);
			}
			log.Add(StringTable.BEq() + initSucceeded + StringTable.WD() + initStatusText);
			log.Add(BuildDiagnosticsText());
			return initSucceeded;
		}
	}

	private static void RegisterGameController(IGameController controller, string source, IDictionary<string, DeviceIdentity2> found, ICollection<string> log)
	{
		try
		{
			D4XDevice device = D4XDevice.FromGameController(controller);
			// Controllers that are not backed by a D4X device are logged and skipped.
			if (device == null)
			{
				log.Add(StringTable.BEr() + source + StringTable.BES());
				return;
			}
			log.Add(StringTable.BEr() + source + StringTable.BEs());
			RegisterDeviceWithLog(device, StringTable.BET() + source + StringTable.StringAt687(), found, log);
		}
		catch (Exception ex)
		{
			log.Add(StringTable.BEr() + source + StringTable.BEt() + DescribeException(ex));
		}
	}

	private static void RegisterDeviceWithLog(D4XDevice device, string prefix, IDictionary<string, DeviceIdentity2> found, ICollection<string> log)
	{
		if (device == null)
		{
			log.Add(prefix + StringTable.BEU());
		}
		else if (!TryDescribeDevice(device, out var identity, out var error))
		{
			log.Add(prefix + StringTable.BEu() + error);
		}
		else
		{
			log.Add(prefix + StringTable.BEV() + identity.Describe());
			// Devices whose vendor and product IDs are not candidates are logged in hex and left
			// out of the results.
			if (!ProtocolHelper.IsCandidateDevice(identity.VendorId, identity.ProductId))
			{
				log.Add($"{prefix}{StringTable.BEv()}{identity.VendorId.ToString(StringTable.hW())}{StringTable.aWE()}{identity.ProductId.ToString(StringTable.hW())}{StringTable.BEW()}{identity.InstanceId}");
				return;
			}
			BindDeviceHandlers(identity, prefix, log);
			found[identity.PhysicalKey] = identity;
		}
	}

	/// <summary>Wires up the message handler for one device and logs state.</summary>
	private static void BindDeviceHandlers(DeviceIdentity2 identity, string prefix, ICollection<string> log)
	{
		// The device map and the queue are updated before the lock; handler binding happens inside
		// it.
		devicesByKey[identity.PhysicalKey] = identity.Device;
		queuesByKey.GetOrAdd(identity.PhysicalKey, (string _) => new ConcurrentQueue<DevicePacket>());
		lock (deviceLock)
		{
			// If the same device object is already bound, nothing changes, which avoids a second
			// subscription.
			if (boundDevicesByKey.TryGetValue(identity.PhysicalKey, out var existing) && existing == identity.Device)
			{
				log.Add(prefix + StringTable.BEw() + identity.PhysicalKey);
				return;
			}
			// A different device object under the same key is unhooked first, so only the newest
			// one delivers messages. Errors while unhooking are ignored.
			if (existing != null)
			{
				try
				{
					existing.MessageBReceived -= HandleMessageReceived;
				}
				catch
				{
				}
			}
			identity.Device.MessageBReceived += HandleMessageReceived;
			boundDevicesByKey[identity.PhysicalKey] = identity.Device;
			log.Add(prefix + StringTable.BEX() + identity.PhysicalKey);
			log.Add(prefix + StringTable.BEx() + BuildStatusReport());
		}
	}

	private static void OnDeviceAdded(object sender, D4XDevice device)
	{
		List<string> log = new List<string>();
		Dictionary<string, DeviceIdentity2> found = new Dictionary<string, DeviceIdentity2>(StringComparer.OrdinalIgnoreCase);
		// Uses a throwaway dictionary; only candidate devices end up in it and get logged.
		RegisterDeviceWithLog(device, StringTable.BEY(), found, log);
		foreach (DeviceIdentity2 value in found.Values)
		{
			Logger.Info($"{StringTable.BEy()}{value.VendorId.ToString(StringTable.hW())}{StringTable.aWE()}{value.ProductId.ToString(StringTable.hW())}{StringTable.BEW()}{value.InstanceId}{StringTable.BEZ()}{value.IsWireless}");
		}
		// If nothing was registered, only the first log line is written, and only when verbose
		// tracing is on.
		if (found.Count == 0 && log.Count > 0 && VerboseProtocolLogs)
		{
			Logger.Info(StringTable.BeA() + log[0]);
		}
	}

	private static void OnDeviceRemoved(object sender, D4XDevice device)
	{
		if (!TryDescribeDevice(device, out var identity, out var error))
		{
			Logger.Info(StringTable.Bea() + error);
			return;
		}
		// Removing the queue discards any packets not yet read.
		devicesByKey.TryRemove(identity.PhysicalKey, out var _);
		queuesByKey.TryRemove(identity.PhysicalKey, out var _);
		lock (deviceLock)
		{
			if (boundDevicesByKey.TryRemove(identity.PhysicalKey, out var value))
			{
				try
				{
					value.MessageBReceived -= HandleMessageReceived;
				}
				catch
				{
				}
			}
		}
		channelStates.TryRemove(identity.PhysicalKey, out var _);
		Logger.Info($"{StringTable.Beb()}{identity.VendorId.ToString(StringTable.hW())}{StringTable.aWE()}{identity.ProductId.ToString(StringTable.hW())}{StringTable.BEW()}{identity.InstanceId}");
	}

	private static void HandleMessageReceived(D4XDevice device, byte[] data)
	{
		if (!TryDescribeDevice(device, out var identity, out var error))
		{
			Logger.Warn(StringTable.BeC() + error + StringTable.aGA() + ((data != null) ? data.Length : 0));
		}
		else
		{
			// Messages for a channel with no state are dropped before any copy is made.
			if (!channelStates.TryGetValue(identity.PhysicalKey, out var state))
			{
				return;
			}
			// Copies the buffer, and null becomes an empty array, so later steps never see null.
			byte[] payload = ((data != null) ? data.ToArray() : null) ?? Array.Empty<byte>();
			// Invalid frames are not queued. They only count in payloadCount and become the last
			// payload. Valid frames are queued and counted as notifications.
			if (!ProtocolHelper.IsValidFrame(payload))
			{
				state.StoreLastPayload(payload);
				return;
			}
			queuesByKey.GetOrAdd(identity.PhysicalKey, (string _) => new ConcurrentQueue<DevicePacket>()).Enqueue(new DevicePacket(identity, payload));
			state.RecordNotify();
		}
	}

	private static bool TryDescribeDevice(D4XDevice device, out DeviceIdentity2 identity, out string error)
	{
		identity = default(DeviceIdentity2);
		error = string.Empty;
		try
		{
			// The property reads can throw, and the handlers turn that into an error string
			// instead of an exception.
			identity = new DeviceIdentity2(device, device.HardwareVendorId, device.HardwareProductId, device.InstanceId, device.IsWireless);
			return true;
		}
		catch (Exception ex)
		{
			error = DescribeException(ex);
			return false;
		}
	}

	private static string BuildDiagnosticsText()
	{
		// Lists each search path together with whether the file exists there.
		return StringTable.BeD() + string.Join(StringTable.Zm(), EnumerateSearchPaths().Select((string p) => StringTable.VP() + p + StringTable.Bug() + File.Exists(p)));
	}

	private static IEnumerable<string> EnumerateSearchPaths()
	{
		// Two file names in three base directories give up to six paths. Blank directories are
		// skipped, and repeated directories give repeated paths.
		string[] fileNames = new string[2] { StringTable.CFy(), StringTable.CFZ() };
		string[] baseDirectories = new string[3]
		{
			AppContext.BaseDirectory,
			Path.GetDirectoryName(Environment.ProcessPath),
			Directory.GetCurrentDirectory()
		};
		foreach (string directory in baseDirectories)
		{
			if (string.IsNullOrWhiteSpace(directory))
			{
				continue;
			}
			string[] names = fileNames;
			foreach (string name in names)
			{
				yield return Path.Combine(directory, name);
			}
		}
	}

	private static string DescribeException(Exception ex)
	{
		// Combines the exception type name, the formatted HResult and the message into one line.
		return ex.GetType().Name + StringTable.Bed() + ex.HResult.ToString(StringTable.StringAt653()) + StringTable.pW() + ex.Message;
	}

	/// <summary>Drains all queued reports for a single physical HID endpoint and returns the count drained.</summary>
	private static int DrainQueue(string key)
	{
		if (!queuesByKey.TryGetValue(key, out var queue))
		{
			return 0;
		}
		int count = 0;
		// For example, three queued packets give a return value of 3 and leave the queue empty.
		while (queue.TryDequeue(out var _))
		{
			count++;
		}
		return count;
	}

	static DeviceModels()
	{
		initLock = new object();
		deviceLock = new object();
		// Every map uses OrdinalIgnoreCase, so physical keys that differ only in letter case refer
		// to the same device.
		devicesByKey = new ConcurrentDictionary<string, D4XDevice>(StringComparer.OrdinalIgnoreCase);
		boundDevicesByKey = new ConcurrentDictionary<string, D4XDevice>(StringComparer.OrdinalIgnoreCase);
		queuesByKey = new ConcurrentDictionary<string, ConcurrentQueue<DevicePacket>>(StringComparer.OrdinalIgnoreCase);
		channelStates = new ConcurrentDictionary<string, ChannelState>(StringComparer.OrdinalIgnoreCase);
		initStatusText = StringTable.Beg();
	}
}
