/*
 * Reports controller battery levels to an IBatteryProviderContext each time ReportValueAsync runs,
 * trying two sources in order. First it enumerates all device objects with battery and connection
 * properties, and upserts each connected, name-matching one whose level is 0 to 100; if any is
 * found, the cycle ends there. Otherwise it reads battery reports from Windows.Gaming.Input raw
 * game controllers. When Bluetooth is on, it reads them directly after collecting connected
 * Bluetooth names used for skipping; otherwise it runs a single-flight, time-limited background
 * scan. Every reported stable id goes into one set, which is passed to RefreshSourceAsync after a
 * completed pass.
 */
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using Localization;
using Protocol;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Gaming.Input;

namespace BatteryProviders;

/// <summary>
/// Reports battery levels of Xbox controllers found through device enumeration
/// or the gaming input API.
/// </summary>
public sealed class XboxBatteryProvider : IBatteryProvider, IDisposable
{
	/// <summary>
	/// Used only to ask whether Bluetooth is enabled, which picks the branch in ReportValueAsync.
	/// </summary>
	private readonly DeviceBatteryReader _bluetoothService;
	/// <summary>
	/// Set by Dispose and checked only on entry to ReportValueAsync, so a cycle already running is
	/// not stopped.
	/// </summary>
	private bool _disposed;
	/// <summary>
	/// A 0/1 flag changed only through Interlocked, so at most one background scan from
	/// WaitForScanAsync runs at a time; it is cleared when that task ends, not when the wait times
	/// out.
	/// </summary>
	private int _isProcessing;
	/// <summary>
	/// How long WaitForScanAsync waits for the background scan before giving up on it for this
	/// cycle.
	/// </summary>
	private const int BluetoothScanTimeoutMs = 1500;

	private const string PropertyCanPair = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
	private const string PropertyIsConnected = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 13";
	private const string AepIsConnectedPropertyKey = "System.Devices.Connected";
	private const string AepIsPresentPropertyKey = "System.Devices.Aep.IsConnected";
	private const string ContainerIdPropertyKey = "System.Devices.ContainerId";

	public string Name => "Xbox SDK / MediaTek / WinRT";

	public XboxBatteryProvider(DeviceBatteryReader bluetoothService)
	{
		_bluetoothService = bluetoothService;
	}

	/// <summary>
	/// A no-op; all discovery happens per round in ReportValueAsync.
	/// </summary>
	public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}

	/// <summary>
	/// Runs one reporting round and tags every notified device with batteryRound.
	/// </summary>
	public async Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken token)
	{
		if (_disposed)
			return;

		// Collects the stable ids reported in this round; the finally block passes this set to
		// RefreshSourceAsync.
		var knownDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		bool refreshSource = false;
		try
		{
			try
			{
				var discovery = await DiscoverDevicesAsync(context, batteryRound, knownDevices, token);
				// Set here only when discovery reported a controller, since that path ends the cycle;
				// the other paths set it once their scan pass has finished.
				refreshSource = discovery.DeviceConnected;
				if (discovery.DeviceConnected)
					return;

				// In this branch the scan runs inline on the caller, without the overlap guard or
				// timeout that WaitForScanAsync applies.
				if (await _bluetoothService.IsBluetoothEnabledAsync())
				{
					var pairedIds = await CollectDeviceIdsAsync(token);
					var excludedIds = await CollectNamedDeviceIdsAsync(token);
					ScanXboxRawGameControllersSync(context, batteryRound, knownDevices, pairedIds, excludedIds, token);
					refreshSource = true;
				}
				else if (discovery.CandidatePresent)
				{
					Logger.Debug("[Xbox] Stale AEP with missing Gaming RawGameController; skipping Bluetooth battery enrichment cycle");
					// Empty sets make ShouldSkipController return false for every name, so only
					// claimed ids are dropped in this scan.
					var pairedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					var excludedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					refreshSource = await WaitForScanAsync(context, batteryRound, knownDevices, pairedIds, excludedIds, token);
				}
				else
				{
					Logger.Debug("[Xbox] No Xbox devices detected, skipping Bluetooth enrichment");
					var pairedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					var excludedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					refreshSource = await WaitForScanAsync(context, batteryRound, knownDevices, pairedIds, excludedIds, token);
				}
			}
			catch (OperationCanceledException ex) when (!(ex is PauseBlockedException))
			{
				// Expected during overlapping scans; do not treat as fatal.
			}
			catch (Exception ex) when (ex is not PauseBlockedException)
			{
				Logger.Error($"Detection failed: {ex.Message}");
			}
		}
		finally
		{
			// Stays false when discovery or a scan throws, is cancelled, is skipped as
			// overlapping, or times out, so no refresh is sent from a partial set.
			// PauseBlockedException passes through both catch filters, but this block still runs.
			if (refreshSource)
				await context.RefreshSourceAsync(DeviceSource.Xbox, knownDevices);
		}
	}

	/// <summary>
	/// Returns DeviceConnected = true only if at least one device was upserted. CandidatePresent is
	/// true if any enumerated device, connected or not, looks like a Bluetooth controller. On an
	/// enumeration error both are false, so the caller moves on to the raw controller path.
	/// </summary>
	private static async Task<(bool DeviceConnected, bool CandidatePresent)> DiscoverDevicesAsync(
		IBatteryProviderContext context,
		int batteryRound,
		ISet<string> knownDevices,
		CancellationToken token)
	{
		var properties = new[]
		{
			StringTable.GetPrimaryBatteryPropertyKey(),
			StringTable.GetSecondaryBatteryPropertyKey(),
			StringTable.GetDeviceConnectedPropertyKey(),
			StringTable.GetExtraPropertyKey()
		};

		DeviceInformationCollection devices;
		try
		{
			// An empty selector with DeviceInformationKind.Device lists every device object, each
			// carrying the four requested properties where it has them.
			devices = await DeviceInformation.FindAllAsync(string.Empty, properties, DeviceInformationKind.Device);
		}
		catch (Exception ex) when (ex is not PauseBlockedException)
		{
			Logger.Error($"[Xbox] GameInput interface error: {ex.Message}");
			return (false, false);
		}

		bool foundAny = false;
		bool candidatePresent = false;
		var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var device in devices)
		{
			// Cancellation and the pause gate are checked once per device, so a long list can be
			// abandoned partway through.
			token.ThrowIfCancellationRequested();
			PauseGate.ThrowIfDisallowed();

			if (IsBluetoothCompatibleController(device))
				candidatePresent = true;

			// Every test must pass: connected flag true, name containing the fragment, a readable
			// level, and a level from 0 to 100. For example, a level of 255 or -1 is dropped.
			if (IsDeviceConnected(device) &&
				!string.IsNullOrWhiteSpace(device.Name) &&
				device.Name.IndexOf(StringTable.GetXboxNameFragment(), StringComparison.OrdinalIgnoreCase) >= 0 &&
				TryReadBatteryLevel(device, out int batteryLevel, out string sourceName) &&
				batteryLevel >= 0 && batteryLevel <= 100)
			{
				// Falls back to the raw device id when no stable id is available. Duplicates of a
				// stable id within this pass are skipped, so the first matching device object
				// wins.
				string stableId = DeviceIdentity.GetStableId(device) ?? device.Id;
				if (!seenIds.Add(stableId))
					continue;

				string deviceName = string.IsNullOrWhiteSpace(device.Name) ? StringTable.GetXboxDisplayName() : device.Name;
				knownDevices.Add(stableId);

				context.UpsertDevice(
					deviceName,
					stableId,
					batteryLevel,
					StringTable.GetXboxBatteryStatus(),
					DeviceSource.Xbox,
					false,
					false,
					false,
					false,
					false,
					null
				);
				context.NotifyBatteryLevel(stableId, batteryRound);
				foundAny = true;

				Logger.Debug($"[Xbox] [{deviceName}] via {sourceName} - Battery: {batteryLevel}%, Id: {stableId}");
			}
		}

		if (!foundAny)
			Logger.Debug("[Xbox] No Xbox devices via GameInput interface");

		return (foundAny, candidatePresent);
	}

	/// <summary>
	/// Runs the raw controller scan on a pool thread and waits up to BluetoothScanTimeoutMs.
	/// Returns true only if the scan finished without throwing inside the wait. On a timeout the
	/// task keeps running and clears _isProcessing when it ends. Until then, later calls return
	/// false at once.
	/// </summary>
	private async Task<bool> WaitForScanAsync(
		IBatteryProviderContext context,
		int batteryRound,
		ISet<string> knownDevices,
		IReadOnlySet<string> pairedIds,
		IReadOnlySet<string> excludedIds,
		CancellationToken token)
	{
		// Atomically claims the flag: 0 becomes 1 and the scan proceeds; if the flag is already 1,
		// this call backs off.
		if (Interlocked.CompareExchange(ref _isProcessing, 1, 0) != 0)
		{
			Logger.Debug("Bluetooth battery refresh already running; skip overlapping scan.");
			return false;
		}

		bool scanCompleted = false;
		var workTask = Task.Run(() =>
		{
			try
			{
				ScanXboxRawGameControllersSync(context, batteryRound, knownDevices, pairedIds, excludedIds, token);
				scanCompleted = true;
			}
			catch (OperationCanceledException ex) when (!(ex is PauseBlockedException) && token.IsCancellationRequested)
			{
			}
			catch (Exception ex) when (ex is not PauseBlockedException)
			{
				Logger.Error($"[Xbox] Bluetooth transport scan failed: {ex.Message}");
			}
			finally
			{
				Interlocked.Exchange(ref _isProcessing, 0);
			}
		});

		// Task.Delay here does not observe the token, so a cancelled round can still wait the full
		// timeout if the scan does not stop sooner.
		Task completed = await Task.WhenAny(workTask, Task.Delay(BluetoothScanTimeoutMs));
		if (!ReferenceEquals(completed, workTask))
		{
			Logger.Error($"[Xbox] Bluetooth transport scan timed out ({BluetoothScanTimeoutMs}ms); continuing.");
			return false;
		}

		// The task has already finished at this point. Awaiting it rethrows a
		// PauseBlockedException, which the inner filters let through.
		await workTask;
		return scanCompleted;
	}

	/// <summary>
	/// Walks every raw game controller with the vendor id below that exposes a battery report. For
	/// each, it either removes the entry (claimed id or skip rule) or upserts it with a computed
	/// percentage.
	/// </summary>
	private static void ScanXboxRawGameControllersSync(
		IBatteryProviderContext context,
		int batteryRound,
		ISet<string> knownDevices,
		IReadOnlySet<string> pairedIds,
		IReadOnlySet<string> excludedIds,
		CancellationToken token)
	{
		int foundCount = 0;

		foreach (var controller in RawGameController.RawGameControllers)
		{
			token.ThrowIfCancellationRequested();
			PauseGate.ThrowIfDisallowed();

			if (controller.HardwareVendorId != 0x045E)
				continue;

			var battery = controller.TryGetBatteryReport();
			if (battery == null)
				continue;

			// Counts controllers that have a battery report, including those later skipped or
			// removed, so the log at the end fires only when no such controller exists.
			foundCount++;
			int batteryPercentage = -1;
			// The percentage is computed only when both capacities are present and full > 0. For
			// example, 3000 of 4000 mWh gives 75.0, which rounds to 75; otherwise it stays -1.
			if (battery.RemainingCapacityInMilliwattHours is int remainingRaw &&
				battery.FullChargeCapacityInMilliwattHours is int fullRaw &&
				fullRaw > 0)
			{
				double percentage = remainingRaw / (double)fullRaw * 100.0;
				batteryPercentage = (int)Math.Round(percentage);
			}

			var statusString = battery.Status.ToString();
			// Compares the enum's name text with the table string case-insensitively, so it
			// matches only if the table holds that exact name.
			bool isCharging = string.Equals(statusString, StringTable.GetChargingStatus(), StringComparison.OrdinalIgnoreCase);

			string name = string.IsNullOrWhiteSpace(controller.DisplayName) ? StringTable.GetXboxDisplayName() : controller.DisplayName;
			// Ids carry a prefix so they stay distinct from ids produced by DiscoverDevicesAsync
			// for the same source.
			string stableId = StringTable.GetXboxIdPrefix() + controller.NonRoamableId;

			// A claimed NonRoamableId removes any earlier entry under this id rather than leaving
			// it stale.
			if (ClaimedIdStore.IsClaimed(controller.NonRoamableId))
			{
				Logger.Debug($"[Xbox] [{name}] Skip - pairing MAC as non-roamable id ({controller.NonRoamableId}).");
				context.RemoveDevice(stableId);
			}
			else if (ShouldSkipController(name, pairedIds, excludedIds))
			{
				Logger.Debug($"[Xbox] [{name}] Skipping gaming-only (Bluetooth session supersedes) ({controller.NonRoamableId}).");
				context.RemoveDevice(stableId);
			}
			else
			{
				knownDevices.Add(stableId);

				// The first flag is true exactly when no percentage could be computed (-1).
				context.UpsertDevice(
					name,
					stableId,
					batteryPercentage,
					statusString,
					DeviceSource.Xbox,
					batteryPercentage < 0,
					false,
					false,
					isCharging,
					false,
					null
				);
				context.NotifyBatteryLevel(stableId, batteryRound);
			}
		}

		if (foundCount == 0)
			Logger.Debug("[Xbox] No Xbox controllers found via RawGameController interface");
	}

	/// <summary>
	/// The primary property is tried first and the secondary only if the primary is missing, null
	/// or not convertible. When neither works, the result is false with level -1. A converted level
	/// is not range-checked here.
	/// </summary>
	private static bool TryReadBatteryLevel(DeviceInformation device, out int batteryLevel, out string sourceName)
	{
		batteryLevel = -1;
		sourceName = string.Empty;
		if (device.Properties == null)
			return false;

		if (device.Properties.TryGetValue(StringTable.GetPrimaryBatteryPropertyKey(), out var primaryValue) &&
			primaryValue != null &&
			TryConvertToInt(primaryValue, out batteryLevel))
		{
			sourceName = StringTable.GetPrimaryBatterySourceName();
			return true;
		}

		if (device.Properties.TryGetValue(StringTable.GetSecondaryBatteryPropertyKey(), out var secondaryValue) &&
			secondaryValue != null &&
			TryConvertToInt(secondaryValue, out batteryLevel))
		{
			sourceName = StringTable.GetSecondaryBatterySourceName();
			return true;
		}

		return false;
	}

	/// <summary>
	/// The rules apply in order. A generic name is skipped whenever excludedIds is non-empty. An
	/// empty pairedIds keeps everything else. A gaming-only prefix is skipped. Otherwise a name is
	/// skipped if its trimmed form is in pairedIds, compared case-insensitively because of the
	/// set's comparer.
	/// </summary>
	private static bool ShouldSkipController(string rawDisplayName, IReadOnlySet<string> pairedIds, IReadOnlySet<string> excludedIds)
	{
		if (excludedIds.Count > 0 && IsGenericControllerName(rawDisplayName))
			return true;

		if (pairedIds.Count == 0)
			return false;

		if (HasGamingOnlyPrefix(rawDisplayName))
			return true;

		string displayName = TryGetBluetoothDisplayName(rawDisplayName);
		return !string.IsNullOrEmpty(displayName) && pairedIds.Contains(displayName);
	}

	private static bool HasGamingOnlyPrefix(string name)
	{
		return !string.IsNullOrWhiteSpace(name)
			&& name.StartsWith(StringTable.GetGamingOnlyNamePrefix(), StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsGenericControllerName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
			return false;

		var trimmed = name.Trim();
		return string.Equals(trimmed, StringTable.GetGenericControllerName1(), StringComparison.OrdinalIgnoreCase)
			|| string.Equals(trimmed, StringTable.GetGenericControllerName2(), StringComparison.OrdinalIgnoreCase)
			|| string.Equals(trimmed, StringTable.GetGenericControllerName3(), StringComparison.OrdinalIgnoreCase)
			|| string.Equals(trimmed, StringTable.GetGenericControllerName4(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Returns the trimmed name, or empty for null or whitespace; callers treat empty as having no
	/// name.
	/// </summary>
	private static string TryGetBluetoothDisplayName(string name)
	{
		if (!string.IsNullOrWhiteSpace(name))
			return name.Trim();

		return string.Empty;
	}

	/// <summary>
	/// Despite the method name, this collects the display names of connected devices whose name
	/// contains the name fragment, across both LE and classic selectors. The case-insensitive set
	/// merges duplicates.
	/// </summary>
	private static async Task<HashSet<string>> CollectDeviceIdsAsync(CancellationToken token)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var properties = new[] { StringTable.GetBluetoothConnectedPropertyKey() };
		await EnumerateClassicDevicesAsync(BluetoothLEDevice.GetDeviceSelector(), properties, set, token);
		await EnumerateClassicDevicesAsync(BluetoothDevice.GetDeviceSelector(), properties, set, token);
		return set;
	}

	/// <summary>
	/// Like CollectDeviceIdsAsync, but it matches names with IsKnownXboxControllerName. Its result
	/// becomes excludedIds, and any entry at all turns on the generic-name rule in
	/// ShouldSkipController.
	/// </summary>
	private static async Task<HashSet<string>> CollectNamedDeviceIdsAsync(CancellationToken token)
	{
		var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var properties = new[] { StringTable.GetBluetoothConnectedPropertyKey() };
		await EnumerateLeDevicesAsync(BluetoothLEDevice.GetDeviceSelector(), properties, set, token);
		await EnumerateLeDevicesAsync(BluetoothDevice.GetDeviceSelector(), properties, set, token);
		return set;
	}

	private static async Task EnumerateClassicDevicesAsync(string selector, string[] additionalProperties, HashSet<string> target, CancellationToken token)
	{
		DeviceInformationCollection devices;
		try
		{
			// An enumeration failure is logged and leaves the target unchanged, so one failing
			// selector does not stop the other.
			devices = await DeviceInformation.FindAllAsync(selector, additionalProperties);
		}
		catch (Exception ex) when (ex is not PauseBlockedException)
		{
			Logger.Error($"[Bluetooth] Connected-list scan skipped: {ex.Message}");
			return;
		}

		foreach (var device in devices)
		{
			token.ThrowIfCancellationRequested();
			PauseGate.ThrowIfDisallowed();
			if (TryGetBluetoothDeviceConnectedState(device) && HasXboxNameFragment(device.Name))
			{
				var name = TryGetBluetoothDisplayName(device.Name);
				if (!string.IsNullOrEmpty(name))
					target.Add(name);
			}
		}
	}

	private static async Task EnumerateLeDevicesAsync(string selector, string[] additionalProperties, HashSet<string> target, CancellationToken token)
	{
		DeviceInformationCollection devices;
		try
		{
			devices = await DeviceInformation.FindAllAsync(selector, additionalProperties);
		}
		catch (Exception ex) when (ex is not PauseBlockedException)
		{
			Logger.Error($"[Bluetooth] Scan skipped: {ex.Message}");
			return;
		}

		foreach (var device in devices)
		{
			token.ThrowIfCancellationRequested();
			PauseGate.ThrowIfDisallowed();
			if (TryGetBluetoothDeviceConnectedState(device) && IsKnownXboxControllerName(device.Name))
			{
				var name = TryGetBluetoothDisplayName(device.Name);
				if (!string.IsNullOrEmpty(name))
					target.Add(name);
			}
		}
	}

	/// <summary>
	/// Counts a device as connected only when the property is present and boxed as bool true;
	/// missing or other types count as not connected.
	/// </summary>
	private static bool TryGetBluetoothDeviceConnectedState(DeviceInformation device)
	{
		if (device.Properties != null &&
			device.Properties.TryGetValue(StringTable.GetBluetoothConnectedPropertyKey(), out var isConnectedValue) &&
			isConnectedValue is bool isConnected)
			return isConnected;

		return false;
	}

	/// <summary>
	/// Device ids matching a game-input fragment are rejected first, even when the name matches.
	/// Otherwise a name fragment is enough. Without one, the id must contain the vendor fragment
	/// plus one further name or id fragment.
	/// </summary>
	private static bool IsBluetoothCompatibleController(DeviceInformation device)
	{
		var deviceId = device.Id ?? string.Empty;
		if (IsGameInputDeviceId(deviceId))
			return false;

		var name = device.Name ?? string.Empty;
		if (HasXboxNameFragment(name))
			return true;

		if (deviceId.IndexOf(StringTable.GetControllerVendorFragment(), StringComparison.OrdinalIgnoreCase) < 0)
			return false;

		return name.IndexOf(StringTable.GetControllerNameFragment1(), StringComparison.OrdinalIgnoreCase) >= 0
			|| name.IndexOf(StringTable.GetControllerNameFragment2(), StringComparison.OrdinalIgnoreCase) >= 0
			|| name.IndexOf(StringTable.GetControllerNameFragment3(), StringComparison.OrdinalIgnoreCase) >= 0
			|| deviceId.IndexOf(StringTable.GetControllerIdFragment1(), StringComparison.OrdinalIgnoreCase) >= 0
			|| deviceId.IndexOf(StringTable.GetControllerIdFragment2(), StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private static bool IsGameInputDeviceId(string deviceId)
	{
		return deviceId.IndexOf(StringTable.GetGameInputIdFragment1(), StringComparison.OrdinalIgnoreCase) >= 0
			|| deviceId.IndexOf(StringTable.GetGameInputIdFragment2(), StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private static bool HasXboxNameFragment(string name)
	{
		return !string.IsNullOrWhiteSpace(name)
			&& name.IndexOf(StringTable.GetXboxNameFragment(), StringComparison.OrdinalIgnoreCase) >= 0;
	}

	private static bool IsKnownXboxControllerName(string name)
	{
		if (string.IsNullOrWhiteSpace(name))
			return false;

		var trimmed = name.Trim();
		return trimmed.IndexOf(StringTable.GetMicrosoftXboxName(), StringComparison.OrdinalIgnoreCase) >= 0
			|| trimmed.IndexOf("Xbox", StringComparison.OrdinalIgnoreCase) >= 0
			|| trimmed.IndexOf("Elite", StringComparison.OrdinalIgnoreCase) >= 0
			|| string.Equals(trimmed, "Controller", StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsDeviceConnected(DeviceInformation device)
	{
		if (device.Properties != null &&
			device.Properties.TryGetValue(StringTable.GetDeviceConnectedPropertyKey(), out var connectedValue) &&
			connectedValue is bool isConnected)
			return isConnected;

		return false;
	}

	/// <summary>
	/// Returns false only when a string fails to parse or a conversion throws. Callers pass only
	/// non-null values. The long, uint and ulong casts are unchecked by default and keep the low 32
	/// bits.
	/// </summary>
	private static bool TryConvertToInt(object value, out int result)
	{
		result = -1;
		try
		{
			switch (value)
			{
				case byte b:
					result = b;
					return true;
				case short s:
					result = s;
					return true;
				case int i:
					result = i;
					return true;
				case long l:
					result = (int)l;
					return true;
				case uint ui:
					result = (int)ui;
					return true;
				case ulong u:
					result = (int)u;
					return true;
				case string text:
					if (int.TryParse(text, out int parsed))
					{
						result = parsed;
						return true;
					}
					return false;
				default:
					// Other types go through Convert.ToInt32. For example, a double 42.5 rounds to
					// the even value 42, while an unconvertible type throws and yields false.
					result = Convert.ToInt32(value);
					return true;
			}
		}
		catch (Exception ex) when (ex is not PauseBlockedException)
		{
			return false;
		}
	}

	/// <summary>
	/// Only sets the flag; nothing is released and a scan already running continues.
	/// </summary>
	public void Dispose()
	{
		_disposed = true;
	}
}
