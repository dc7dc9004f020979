/*
 * Drives the lighting of connected dock devices and their paired mice. Public calls store a
 * desired state per (physical key, role) target in _active; a background loop then compares that
 * state with display brightness, idle and device power state, and writes brightness, restores the
 * lighting mode or streams LED frames. A per-target semaphore serializes loading, setting and
 * updating. The loop and the calls share each state object, and the loop drops any work whose
 * object has since been replaced in _active. Dispose cancels the loop, which waits for in-flight
 * ticks and then disposes every session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Battery.Protocol;
using Core;
using EasyBluetooth.Services;
using Localization;

namespace DeviceProfiles;

public sealed class LightingController : IDisposable
{
	public const string DeviceKeyPrefix = "RAZER_DOCK_";
	/// <summary>
	/// Sessions keyed by the device key without the prefix, compared case-insensitively.
	/// </summary>
	private readonly ConcurrentDictionary<string, DevicePowerMonitor> _sessions = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Desired state per target. Public calls replace entries rather than edit them, and the loop
	/// checks by reference that the object it holds is still current.
	/// </summary>
	private readonly ConcurrentDictionary<(string Key, DeviceRole Role), DeviceLightingState> _active = new();
	/// <summary>
	/// One single-slot semaphore per target, so loading, setting and updating of the same target
	/// never overlap.
	/// </summary>
	private readonly ConcurrentDictionary<(string Key, DeviceRole Role), SemaphoreSlim> _ownerGates = new();
	/// <summary>
	/// Status text keyed by FormatTarget, so a new model id on the same key and role gets its own
	/// entry.
	/// </summary>
	private readonly ConcurrentDictionary<string, string> _statuses = new();
	/// <summary>
	/// Transport path each session was opened with. It is a plain dictionary and is guarded by
	/// _transportLock together with session replacement.
	/// </summary>
	private readonly Dictionary<string, string?> _transports = new(StringComparer.OrdinalIgnoreCase);
	private readonly object _transportLock = new();
	/// <summary>
	/// Identity whose defaults were already loaded. RemoveSession clears it so the next session
	/// loads them again.
	/// </summary>
	private readonly ConcurrentDictionary<(string Key, DeviceRole Role), DeviceIdentity2> _loadedTargets = new();
	private readonly IPortReader _display;
	private readonly Func<DeviceIdentity2, CancellationToken, Task<LightingSettings?>>? _load;
	private readonly Func<DeviceIdentity2, LightingSettings, CancellationToken, Task>? _save;
	private readonly Task _loop;
	private readonly CancellationTokenSource _cts = new();
	private readonly Dictionary<string, Task> _tickTasks = new(StringComparer.OrdinalIgnoreCase);
	private volatile bool _idleOff = true;
	private bool _displayAvailable;

	/// <summary>
	/// Returns 50 for every role. TickDeviceAsync reads it as milliseconds: Frequency * 50 / 1000
	/// gives a 50 ms frame interval.
	/// </summary>
	public static int GetMaxBrightness(DeviceRole role) => 50;

	/// <summary>Completes when the reconciler exits, so callers can wait for release commands before the process does.</summary>
	internal Task Completion => _loop;

	public bool DisplayStateAvailable
	{
		get => _displayAvailable;
		internal set => _displayAvailable = value;
	}

	public LightingController(IPortReader idle,
		Func<DeviceIdentity2, CancellationToken, Task<LightingSettings?>>? load = null,
		Func<DeviceIdentity2, LightingSettings, CancellationToken, Task>? save = null)
	{
		_display = idle;
		_load = load;
		_save = save;
		// The reconcile loop starts at construction and runs until Dispose cancels _cts.
		_loop = Task.Run(() => ReconcileAsync());
	}

	public async Task LoadDefaultsAsync(DevicePowerMonitor session, CancellationToken cancellation)
	{
		if (_load is null) return;
		// Handles dock, then mouse, each under its own target gate, so one failing target doesn't
		// block the other.
		foreach (var target in new[] { session.Dock, session.Mouse })
		{
			// Mice whose model is not in the catalog are skipped, because the frame code later
			// needs the catalog LED count.
			if (target is null || target.Role == DeviceRole.Mouse && ModelCatalog.FindModel(target.ModelPid) is null) continue;
			var key = (target.PhysicalKey, target.Role);
			var gate = _ownerGates.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
			await gate.WaitAsync(cancellation).ConfigureAwait(false);
			try
			{
				// Already-active targets keep their live state, and an identity that was loaded
				// once is not loaded again. The continue still runs the finally that releases the
				// gate.
				if (_active.ContainsKey(key) || _loadedTargets.TryGetValue(key, out var loaded) && loaded == target) continue;
				var config = await _load(target, cancellation).ConfigureAwait(false);
				// Checked again after the await, because the device may have changed while the
				// settings were being read.
				session.ValidateDevice(target);
				if (config is not null)
				{
					config.Validate();
					await ApplyConfigAsync(session, target, config, cancellation).ConfigureAwait(false);
				}
				// Recorded even when no settings were stored, so a missing config is not re-read
				// on every call.
				_loadedTargets[key] = target;
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				_statuses[FormatTarget(target)] = "读取灯光设置失败: " + exception.Message;
				Logger.Error("灯光默认设置加载失败: " + exception.Message);
			}
			finally
			{
				gate.Release();
			}
		}
	}

	public IReadOnlyList<DevicePowerMonitor> Sessions => _sessions.Values.Where(session => session.Online).ToArray();
	public static string ToSessionKey(string deviceKey) => $"{DeviceKeyPrefix}{deviceKey}";

	public DevicePowerMonitor? SessionByPhysicalKey(string? physicalKeyFeature)
	{
		if (physicalKeyFeature is null || !physicalKeyFeature.StartsWith(DeviceKeyPrefix, StringComparison.OrdinalIgnoreCase)) return null;
		// Strips the prefix before lookup, so ToSessionKey("X1") maps back to the session stored
		// under "X1".
		return _sessions.TryGetValue(physicalKeyFeature[DeviceKeyPrefix.Length..], out var session) ? session : null;
	}

	/// <summary>The session of a published dock device id (SessionByPhysicalKey under the watcher's name).</summary>
	internal DevicePowerMonitor? FindSession(string? deviceId) => SessionByPhysicalKey(deviceId);

	internal DevicePowerMonitor GetOrCreateSession(string deviceKey, Func<CancellationToken, Task<DeviceConnection>> open, string? transportPath = null)
	{
		lock (_transportLock)
		{
			// An online session is reused only if its transport path matches. Otherwise the old
			// one is closed and replaced.
			if (_sessions.TryGetValue(deviceKey, out var active) && active.Online
				&& _transports.GetValueOrDefault(deviceKey) == transportPath) return active;
			RemoveSession(deviceKey);
			var session = new DevicePowerMonitor(deviceKey, open);
			// A changed identity invalidates the mouse state. The dock state is dropped only once
			// the session is offline.
			session.IdentityChanged += (_, _) =>
			{
				_active.TryRemove((deviceKey, DeviceRole.Mouse), out _);
				if (!session.Online) _active.TryRemove((deviceKey, DeviceRole.Dock), out _);
			};
			_sessions[deviceKey] = session;
			_transports[deviceKey] = transportPath;
			return session;
		}
	}

	internal void RemoveSession(string deviceKey)
	{
		lock (_transportLock)
		{
			if (_sessions.TryRemove(deviceKey, out var session)) session.Close();
			_loadedTargets.TryRemove((deviceKey, DeviceRole.Dock), out _);
			_loadedTargets.TryRemove((deviceKey, DeviceRole.Mouse), out _);
			_transports.Remove(deviceKey);
		}
	}

	internal void RemoveSessionsExcept(ISet<string> currentDeviceKeys)
	{
		// Removing during enumeration is allowed on a ConcurrentDictionary. Each removal takes
		// _transportLock on its own.
		foreach (var deviceKey in _sessions.Keys)
			if (!currentDeviceKeys.Contains(deviceKey)) RemoveSession(deviceKey);
	}

	public void SetDisplayState(bool idleOff)
	{
		Logger.Info($"空闲状态变化 IdleOff={idleOff}，灯光目标数 {_active.Count}");
		// Volatile field, so the loop thread sees the new value on its next tick and adjusts
		// brightness there.
		_idleOff = idleOff;
	}

	public string GetStatus(DeviceIdentity2 target) =>
		_statuses.GetValueOrDefault(FormatTarget(target)) ?? "连接当前设备并读取实际状态";

	private static string FormatTarget(DeviceIdentity2 target) =>
		$"{target.PhysicalKey}:{target.Role}:{target.ModelPid:X4}";

	/// <summary>The lighting settings this process applied last, or null before any apply or when the target is unknown.</summary>
	public LightingSettings? GetConfig(DeviceIdentity2 target)
	{
		// A clone is returned so callers cannot change the object the loop reads.
		return _active.TryGetValue((target.PhysicalKey, target.Role), out var actual) && actual.Target == target ? actual.Config.Clone() : null;
	}

	public bool HasCustomFrames(DeviceIdentity2 target)
	{
		return _active.TryGetValue((target.PhysicalKey, target.Role), out var actual) && actual.Target == target && actual.CustomFrames;
	}

	private static void CopyConfig(LightingSettings source, LightingSettings destination)
	{
		destination.OffWhenDisplayOff = source.OffWhenDisplayOff;
		destination.OffWhenIdle = source.OffWhenIdle;
		destination.IdleSeconds = source.IdleSeconds;
	}

	private static void LogApply(DeviceIdentity2 target, string action, LightingSettings config)
	{
		Logger.Info($"Lighting {target.PhysicalKey}:{(target.Role == DeviceRole.Dock ? "dock" : "mouse")}:{target.ModelPid:X4} {action} started Enabled={config.Enabled} Brightness={config.Brightness} Effect={(int)config.Effect} Color={config.Color} Period={config.PeriodSeconds} Reverse={config.Reverse} OffDisplay={config.OffWhenDisplayOff} OffIdle={config.OffWhenIdle} IdleSeconds={config.IdleSeconds} SmartDimming={config.SmartDimming} DimmingPercent={config.DimmingPercent}");
	}

	public async Task SetConfigAsync(DevicePowerMonitor session, DeviceIdentity2 target, LightingSettings settings, CancellationToken cancellation)
	{
		// Cloned and validated before taking the gate, so the caller's object is never touched.
		// Saving happens only after the apply succeeds, because an exception skips it.
		var config = settings.Clone();
		config.Validate();
		var gate = _ownerGates.GetOrAdd((target.PhysicalKey, target.Role), static _ => new SemaphoreSlim(1, 1));
		await gate.WaitAsync(cancellation).ConfigureAwait(false);
		try
		{
			await ApplyConfigAsync(session, target, config, cancellation).ConfigureAwait(false);
			if (_save is not null) await _save(target, config.Clone(), cancellation).ConfigureAwait(false);
		}
		finally
		{
			gate.Release();
		}
	}

	private async Task ApplyConfigAsync(DevicePowerMonitor session, DeviceIdentity2 target, LightingSettings config, CancellationToken cancellation)
	{
		session.ValidateDevice(target);
		var key = (target.PhysicalKey, target.Role);
		// For the same identity, the caller's display-off and idle values are replaced by the
		// stored ones.
		if (_active.TryGetValue(key, out var previous) && previous.Target == target) CopyConfig(previous.Config, config);
		LogApply(target, "应用", config);
		// Removed before the write so the loop stops acting on this target during it. A fresh
		// state object is inserted afterwards.
		_active.TryRemove(key, out _);
		// Remembers the last non-zero brightness before an off value can be written.
		if (config.Brightness > 0) config.LastNonZeroBrightness = config.Brightness;
		var sent = config.Clone();
		_display.TryReadCount(out var brightnessScale);
		// The device receives Enabled=false when the settings are switched off for the current
		// idle flag and display scale. The stored config keeps its own Enabled.
		sent.Enabled = !config.IsLightingOff(_idleOff, brightnessScale);
		try
		{
			var state = await session.RunOnDeviceAsync(target, async (device, token) =>
			{
				// While the display power is asleep nothing is written, and false marks the state
				// for a mode restore by the loop.
				if (session.Power.State == PowerState.Asleep) return false;
				await DeviceCommands.ApplyConfigurationAsync(device, target.Role, sent, token).ConfigureAwait(false);
				return true;
			}, cancellation, false).ConfigureAwait(false);
			session.ValidateDevice(target);
			_active[key] = new DeviceLightingState(target, config)
			{
				NeedsModeRestore = !state,
				SentBrightness = state ? sent.Enabled ? sent.Brightness : 0 : previous?.SentBrightness
			};
			Logger.Info($"灯光自动状态完成 键盘={target.PhysicalKey}:{target.Role} 显示电源={session.Power.State} 已写入={state} 亮度={(state ? "开启" : "无权限写入")}");
			_statuses[FormatTarget(target)] = state ? "已生效" : "写入被拒绝";
		}
		catch
		{
			_statuses[FormatTarget(target)] = "写入失败";
			throw;
		}
	}

	public async Task UpdateDeviceAsync(DevicePowerMonitor session, DeviceIdentity2 target, LightingSettings settings, bool force, CancellationToken cancellation)
	{
		var config = settings.Clone();
		config.Validate();
		var key = (target.PhysicalKey, target.Role);
		var gate = _ownerGates.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
		await gate.WaitAsync(cancellation).ConfigureAwait(false);
		try
		{
			session.ValidateDevice(target);
			_active.TryGetValue(key, out var previous);
			// A state belonging to another identity of the same key and role is ignored.
			if (previous is not null && previous.Target != target) previous = null;
			if (force)
			{
				// Forced: keeps the stored display-off and idle fields. With no previous state it
				// copies config onto itself.
				CopyConfig(previous?.Config ?? config, config);
			}
			else if (previous is not null)
			{
				// Dynamic updates keep the stored on/off and brightness, so only the other fields
				// change.
				config.Enabled = previous.Config.Enabled;
				config.Brightness = previous.Config.Brightness;
				config.LastNonZeroBrightness = previous.Config.LastNonZeroBrightness;
			}
			LogApply(target, force ? "强制应用" : "动态应用", config);
			_display.TryReadCount(out var brightnessScale);
			var brightness = config.IsLightingOff(_idleOff, brightnessScale) ? 0 : config.Brightness;
			// A level command goes out only when forced, when lighting turns off, or when it was
			// off before. In every case SentBrightness records the value, so the loop treats it as
			// already written.
			if (force || brightness == 0 || previous?.SentBrightness == 0)
				await session.RunOnDeviceAsync(target, (device, token) => DeviceCommands.SetLevelAsync(device, target.Role, brightness, token), cancellation, false).ConfigureAwait(false);
			// With custom frames, the stored effect, color, period and direction override the
			// incoming ones. The merged config is then saved.
			if (previous?.CustomFrames ?? false)
			{
				config.Effect = previous.Config.Effect;
				config.Color = previous.Config.Color;
				config.PeriodSeconds = previous.Config.PeriodSeconds;
				config.Reverse = previous.Config.Reverse;
			}
			// Loop bookkeeping (frames flag, pending restore, power baseline) carries over from
			// the previous state. Timers and failure counts start fresh.
			_active[key] = new DeviceLightingState(target, config)
			{
				CustomFrames = previous?.CustomFrames ?? false,
				NeedsModeRestore = previous?.NeedsModeRestore ?? false,
				PowerRevision = previous?.PowerRevision ?? -1,
				SentBrightness = brightness
			};
			if ((previous?.CustomFrames ?? false) && _save is not null)
				await _save(target, config.Clone(), cancellation).ConfigureAwait(false);
			_statuses[FormatTarget(target)] = "已应用";
		}
		finally
		{
			gate.Release();
		}
	}

	private async Task ReconcileAsync()
	{
		Logger.Info("DockLighting 控制循环始终读取显示固件状态；显示关闭后的写入由固件处理，没有后台灯效定时；开关、亮度、效果、颜色、周期和方向会在启动及设置变化后恢复一次。");
		// Ticks every 5 ms. Each tick only starts work; device writes run in TickDeviceAsync.
		using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(5));
		try
		{
			try
			{
				while (await timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
				{
					var displayActive = _display.TryReadCount(out var brightnessScale);
					// Groups a snapshot of targets by physical key. Dock and mouse on one device
					// are handled in one sequential task.
					foreach (var group in _active.ToArray().GroupBy(pair => pair.Key.Key))
					{
						// A new tick for a device starts only after its previous tick finished, so
						// writes to one device never overlap. _tickTasks is touched only by this
						// loop.
						if (!_tickTasks.TryGetValue(group.Key, out var tick) || tick.IsCompleted)
							_tickTasks[group.Key] = TickDeviceAsync(group.ToArray(), brightnessScale, displayActive);
					}
				}
			}
			catch (OperationCanceledException) when (_cts.IsCancellationRequested)
			{
			}
			catch (Exception exception)
			{
				Logger.Error($"DockLighting 控制循环异常: {exception}");
			}
		}
		finally
		{
			// Waits for running ticks before disposing sessions. Sessions are disposed only on
			// cancellation, not when the loop faulted.
			await Task.WhenAll(_tickTasks.Values).ConfigureAwait(false);
			if (_cts.IsCancellationRequested) await Task.WhenAll(_sessions.Values.Select(session => session.DisposeAsync().AsTask())).ConfigureAwait(false);
		}
	}

	private async Task TickDeviceAsync(KeyValuePair<(string Key, DeviceRole Role), DeviceLightingState>[] targets, uint brightnessScale, bool displayActive)
	{
		foreach (var item in targets)
		{
			var desiredTarget = item.Value;
			var target = desiredTarget.Target;
			if (!_sessions.TryGetValue(target.PhysicalKey, out var session))
				continue;
			try
			{
				session.ValidateDevice(target);
				// Skips targets whose state was replaced or removed after the snapshot.
				if (!_active.TryGetValue(item.Key, out var current) || current != desiredTarget)
					continue;
				var power = session.Power;
				var asleep = power.State == PowerState.Asleep;
				var powerMonitor = session.PowerMonitorConfigured && power.State == PowerState.Unknown;
				// The first revision seen (PowerRevision -1) only records a baseline. A change
				// with a known state clears failure backoff.
				if (desiredTarget.PowerRevision != power.Revision)
				{
					var hadBaseline = desiredTarget.PowerRevision >= 0;
					desiredTarget.PowerRevision = power.Revision;
					if (power.State != PowerState.Unknown) ResetFrameCadence(desiredTarget);
					// A wake after a known baseline forgets the written brightness and, for custom
					// frames, re-applies the full mode, since the device may have lost both.
					if (power.State == PowerState.Awake && hadBaseline)
					{
						desiredTarget.NeedsModeRestore |= desiredTarget.CustomFrames;
						desiredTarget.SentBrightness = null;
						ResetFrameCadence(desiredTarget);
					}
					// Zero makes the next frame due at once.
					desiredTarget.NextFrameAt = 0;
					Logger.Info($"灯光显示电源状态 {target.PhysicalKey}:{target.Role} State={power.State} Revision={power.Revision} CustomFrames={desiredTarget.CustomFrames}");
					if (powerMonitor) Logger.Error($"灯光显示电源监听 {target.PhysicalKey}:{target.Role} Monitor={session.PowerMonitorStatus}");
				}
				// Suspended targets stay idle until a power change or a new state object clears
				// the suspension.
				if (desiredTarget.RecoverySuspended || Stopwatch.GetTimestamp() < desiredTarget.RetryAt) continue;
				var brightness = desiredTarget.Config.IsLightingOff(_idleOff, brightnessScale) ? 0 : desiredTarget.Config.Brightness;
				var now = Stopwatch.GetTimestamp();
				if (now >= desiredTarget.NextDecisionLog)
				{
					desiredTarget.NextDecisionLog = now + Stopwatch.Frequency;
					Logger.Info($"灯光状态 {target.PhysicalKey}:{(target.Role == DeviceRole.Dock ? "dock" : "mouse")} IdleOff={_idleOff} OffWhenDisplayOff={desiredTarget.Config.OffWhenDisplayOff} DisplayActive={displayActive} BrightnessScale={brightnessScale} OffWhenIdle={desiredTarget.Config.OffWhenIdle} IdleSeconds={desiredTarget.Config.IdleSeconds} Enabled={desiredTarget.Config.Enabled} ConfiguredBrightness={desiredTarget.Config.Brightness} BrightnessToWrite={brightness} ActualBrightness={desiredTarget.SentBrightness} CustomFrames={desiredTarget.CustomFrames}");
				}
				// A pending restore with brightness above zero is left to the restore block below,
				// which writes the mode and brightness together.
				if (desiredTarget.SentBrightness != brightness
					&& !(desiredTarget.NeedsModeRestore && brightness > 0))
				{
					await session.RunOnDeviceAsync(target, async (device, token) =>
					{
						// Checked again inside the device call, which may run after the state was
						// replaced.
						if (!_active.TryGetValue(item.Key, out var latest) || latest != desiredTarget) return false;
						Logger.Info($"{StringTable.GetString12837()}{target.PhysicalKey}:{target.Role} IdleOff={_idleOff} BrightnessScale={brightnessScale} Brightness={brightness}");
						// Turning custom-frame lighting back on from 0 re-sends the whole
						// configuration instead of a level.
						if (brightness > 0 && desiredTarget.SentBrightness == 0 && desiredTarget.CustomFrames)
						{
							Logger.Info($"灯光重新建立帧控制权 {target.PhysicalKey}:{target.Role} Brightness={brightness}");
							var restore = desiredTarget.Config.Clone();
							restore.Enabled = true;
							await DeviceCommands.ApplyConfigurationAsync(device, target.Role, restore, token).ConfigureAwait(false);
							desiredTarget.NeedsModeRestore = false;
						}
						else
						{
							await DeviceCommands.SetLevelAsync(device, target.Role, brightness, token).ConfigureAwait(false);
						}
						return true;
					}, _cts.Token, false).ConfigureAwait(false);
					// Recorded whatever the callback returned, so a replaced state is not retried
					// by this object.
					desiredTarget.SentBrightness = brightness;
					// Custom frames that stay on keep their backoff counters until a frame write
					// succeeds.
					if (!desiredTarget.CustomFrames || brightness == 0) ResetFrameCadence(desiredTarget);
				}

				if (brightness == 0 || !desiredTarget.CustomFrames) continue;

				if (desiredTarget.NeedsModeRestore)
				{
					var restored = await session.RunOnDeviceAsync(target, async (device, token) =>
					{
						// Aborts if the power revision changed since this tick read it, so a
						// restore never lands across a power transition.
						if (!_active.TryGetValue(item.Key, out var latest) || latest != desiredTarget || session.Power.Revision != power.Revision) return false;
						var restore = desiredTarget.Config.Clone();
						restore.Enabled = true;
						await DeviceCommands.ApplyConfigurationAsync(device, target.Role, restore, token).ConfigureAwait(false);
						return true;
					}, _cts.Token, false).ConfigureAwait(false);
					if (!restored) continue;
					desiredTarget.NeedsModeRestore = false;
					desiredTarget.SentBrightness = brightness;
					Logger.Info($"灯光重新建立帧控制权 {target.PhysicalKey}:{(target.Role == DeviceRole.Dock ? "dock" : "mouse")} Brightness={brightness}");
				}

				var frameNow = Stopwatch.GetTimestamp();
				// A battery value is used only while asleep. A change in it forces an immediate
				// frame.
				var battery = asleep ? session.ChargingBatteryPercent : null;
				if (battery != desiredTarget.ChargingBatteryPercent) { desiredTarget.ChargingBatteryPercent = battery; desiredTarget.NextFrameAt = 0; }
				if (frameNow < desiredTarget.NextFrameAt) continue;
				// Docks use 8 LEDs, and mice use the catalog count for their model.
				var ledCount = target.Role == DeviceRole.Dock ? 8 : ModelCatalog.FindModel(target.ModelPid).LedCount;
				var elapsed = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency - desiredTarget.Start;
				// While asleep, the animation time counts from the power change instead of from
				// state creation; Math.Max keeps it non-negative.
				if (asleep) elapsed = Math.Max(0, (Stopwatch.GetTimestamp() - power.ChangedAt) / (double)Stopwatch.Frequency);
				var context = battery is { } percent ? ColorCalculator.BuildGradientFrames(ledCount, percent, elapsed) : ColorCalculator.BuildEffectFrames(desiredTarget.Config, ledCount, elapsed);
				var wrote = await session.SetLedColorsAsync(target, context, _cts.Token,
					() => _active.TryGetValue(item.Key, out var latest) && latest == desiredTarget && session.Power.Revision == power.Revision).ConfigureAwait(false);
				if (wrote)
				{
					ResetFrameCadence(desiredTarget);
					// A full battery redraws every 5 s, otherwise every 50 ms.
					var interval = battery == 100 ? Stopwatch.Frequency * 5 : Stopwatch.Frequency * GetMaxBrightness(target.Role) / 1000;
					// Keeps the schedule on a fixed grid: interval 50, due at 100, now 112 gives
					// 112 + 50 − 12 = 150.
					desiredTarget.NextFrameAt = desiredTarget.NextFrameAt == 0 ? frameNow + interval : frameNow + interval - (frameNow - desiredTarget.NextFrameAt) % interval;
				}
				_statuses[FormatTarget(target)] = !asleep
					? powerMonitor ? "显示电源监听: " + session.PowerMonitorStatus : "等待显示器"
					: battery is null ? "显示休眠保护" : $"电量 {battery}% {(battery == 100 ? "已充满" : "充电中")}";
			}
			catch (OperationCanceledException) when (_cts.IsCancellationRequested)
			{
				return;
			}
			catch (Exception exception)
			{
				// Errors from a state that was already replaced are ignored.
				if (!_active.TryGetValue(item.Key, out var latest) || latest != desiredTarget) continue;
				bool valid;
				try
				{
					session.ValidateDevice(target);
					valid = true;
				}
				catch
				{
					valid = false;
				}
				if (!valid)
				{
					// The KeyValuePair overload removes the entry only if it still holds this
					// exact state object.
					_active.TryRemove(new KeyValuePair<(string Key, DeviceRole Role), DeviceLightingState>(item.Key, desiredTarget));
					_statuses[FormatTarget(target)] = "设备不可用: " + exception.Message;
				}
				else
				{
					desiredTarget.ConsecutiveFailures++;
					// The third consecutive failure, or device status 5, suspends retries.
					desiredTarget.RecoverySuspended = desiredTarget.ConsecutiveFailures >= 3 || exception is DeviceStatusException { Status: 5 };
					// The backoff grows linearly: one failure waits 1 s, two failures wait 2 s.
					desiredTarget.RetryAt = Stopwatch.GetTimestamp() + Stopwatch.Frequency * desiredTarget.ConsecutiveFailures;
					// After a failure the device state is unknown, so the full mode and brightness
					// are re-sent on recovery.
					desiredTarget.NeedsModeRestore |= desiredTarget.CustomFrames;
					desiredTarget.SentBrightness = null;
					_statuses[FormatTarget(target)] = desiredTarget.RecoverySuspended ? $"连接异常: {exception.Message}" : $"写入失败: {exception.Message}";
				}
				Logger.Error($"灯光控制失败 {target.PhysicalKey}:{target.Role}:{target.ModelPid:X4} generation={target.Generation} valid={valid} failures={desiredTarget.ConsecutiveFailures} suspended={desiredTarget.RecoverySuspended} IdleOff={_idleOff} BrightnessScale={brightnessScale} CustomFrames={desiredTarget.CustomFrames} error={exception.Message}");
			}
		}
	}

	private static void ResetFrameCadence(DeviceLightingState desiredTarget)
	{
		// Clears failure backoff only. NextFrameAt is left unchanged.
		desiredTarget.ConsecutiveFailures = 0;
		desiredTarget.RetryAt = 0;
		desiredTarget.RecoverySuspended = false;
	}

	/// <summary>Stops the reconcile loop and releases devices.</summary>
	public void Dispose()
	{
		// Cancelling also makes the loop dispose the sessions after its ticks finish. Completion
		// lets callers await that.
		_cts.Cancel();
		foreach (var session in _sessions.Values) session.Close();
		_active.Clear();
	}

	private sealed class DeviceLightingState
	{
		public DeviceLightingState(DeviceIdentity2 target, LightingSettings config)
		{
			Target = target;
			Config = config.Clone();
			// Starts as if the configured brightness were already written, or 0 when disabled.
			SentBrightness = config.Enabled ? config.Brightness : 0;
		}

		public DeviceIdentity2 Target { get; }
		public LightingSettings Config { get; }
		public int? SentBrightness { get; set; }
		/// <summary>
		/// Defaults to true. ApplyConfigAsync keeps the default and UpdateDeviceAsync carries over
		/// the previous value.
		/// </summary>
		public bool CustomFrames { get; init; } = true;
		/// <summary>
		/// -1 means no power revision was observed yet.
		/// </summary>
		public long PowerRevision { get; set; } = -1;
		public bool NeedsModeRestore { get; set; }
		public long NextFrameAt { get; set; }
		public int? ChargingBatteryPercent { get; set; }
		public long NextDecisionLog { get; set; }
		public int ConsecutiveFailures { get; set; }
		public long RetryAt { get; set; }
		public bool RecoverySuspended { get; set; }
		/// <summary>
		/// Creation time in seconds, the zero point for effect animation while awake.
		/// </summary>
		public double Start { get; } = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
	}
}
