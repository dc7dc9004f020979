/*
 * Polls battery state for claimed devices, with one call running at a time behind a semaphore.
 * Each call takes the candidates from the provider once and groups them by physical key. It keeps
 * one tracker per key, ignoring case. For each group it either uses the context's round update or
 * opens the first openable candidate and reads it through BatteryProbe, then applies the reading
 * and notifies the round. Trackers whose key has disappeared are dropped afterwards. Dispose takes
 * the same gate, so a later poll returns without work.
 */
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace App.Aula;

/// <summary>Owns due-driven polling and open lifecycle for claimed devices.</summary>
sealed class BatteryPoller : IDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps each physical key to its tracker, compared ignoring case. Entries live across polls and
    /// are pruned at the end of each call.
    /// </summary>
    private readonly Dictionary<string, DeviceTracker> _states = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public void PollDevices(IBatteryProviderContext context, Func<IReadOnlyList<HidCandidate>> provider,
        int? roundId, CancellationToken cancellationToken)
    {
        // Checked before and again after waiting on the gate, because the wait can block behind
        // another poll while cancellation or a pause arrives.
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        _gate.Wait(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // A Dispose that won the gate first makes this call a no-op.
            if (_disposed) return;

            // Materialized once, so the provider runs a single time per poll and both the loop and
            // the pruning set see the same groups.
            var candidates = provider().GroupBy(c => c.PhysicalKey, StringComparer.OrdinalIgnoreCase).ToArray();
            var current = candidates.Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var group in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PauseGate.ThrowIfDisallowed();
                if (!_states.TryGetValue(group.Key, out var state)) _states[group.Key] = state = new(group.Key);
                state.Refresh(context, false);
                // When the round update succeeds, the device is not opened at all.
                if (roundId.HasValue && context.TryUpdateLevel(state.DeviceId, roundId.Value))
                {
                    state.Refresh(context, true);
                }
                else
                {
                    // Sorting by path ignoring case keeps the choice stable across polls: of paths
                    // "b" and "A", "A" is opened.
                    var first = group.Where(c => c.Open is not null)
                        .OrderBy(c => c.Path, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                    if (first is null)
                    {
                        // With no openable candidate, an empty report is applied and the round is
                        // still notified before moving on.
                        state.ApplyReading(context, new BatteryReport2(false, null, null, false));
                        if (roundId.HasValue) context.NotifyBatteryLevel(state.DeviceId, roundId.Value);
                        continue;
                    }

                    // Eight hex characters from a new GUID tag every log line of this single
                    // attempt.
                    var attemptId = Guid.NewGuid().ToString("N")[..8];
                    try
                    {
                        PauseGate.ThrowIfDisallowed();
                        cancellationToken.ThrowIfCancellationRequested();
                        using var opened = first.Open();
                        Logger.Debug($"Device {attemptId} open key={group.Key} path={first.Path} reading");
                        var read = BatteryProbe.ReadModel(opened, () => Environment.TickCount64,
                            (milliseconds, token) =>
                            {
                                // WaitOne returns true only when the token is signalled, so a
                                // timed-out wait is a plain sleep and a signalled one throws.
                                if (token.WaitHandle.WaitOne(milliseconds)) token.ThrowIfCancellationRequested();
                            },
                            PauseGate.ThrowIfDisallowed, cancellationToken, bytes => Logger.Debug(
                                $"Device {attemptId} HID sent [{bytes.Length}]: {Convert.ToHexString(bytes)}"),
                            bytes =>
                            {
                                // Only replies of the protocol length, with the expected report ID
                                // and a second byte of 5 or 74, are logged.
                                if (bytes.Length == AulaProtocol.ReportLength && bytes[0] == AulaProtocol.ReportId &&
                                    bytes[1] is 5 or 74)
                                    Logger.Debug($"Device {attemptId} HID received [{bytes.Length}]: {Convert.ToHexString(bytes)}");
                            }, model => state.AssignModel(context, model));
                        Logger.Debug($"Device {attemptId} evidence model={read.Model?.Key ?? "unknown"} register={read.HasModelEvidence} battery={read.Percent?.ToString() ?? "unknown"} charging={read.Charging}");
                        state.ApplyReading(context, read);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it leaves PollDevices, and the finally
                        // releases the gate.
                        state.Refresh(context, true);
                        throw;
                    }
                    catch (Exception error)
                    {
                        // Other failures are logged with the HRESULT as eight hex digits. They
                        // count as an empty reading, so the loop continues with the next group.
                        Logger.Warning($"Device {attemptId} read failed candidate={first.Path} hresult=0x{error.HResult:X8} message={error.Message}");
                        state.ApplyReading(context, new BatteryReport2(false, null, null, false));
                    }

                    if (roundId.HasValue) context.NotifyBatteryLevel(state.DeviceId, roundId.Value);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Keys are copied first, because removing from the dictionary while enumerating it
            // would throw.
            foreach (var key in _states.Keys.Where(k => !current.Contains(k)).ToArray())
            {
                // The context is told about a removal only when the tracker had a model. The
                // tracker itself is removed either way.
                if (_states[key].Model is not null) context.RemoveDevice(_states[key].DeviceId); _states.Remove(key);
            }
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // There is no token, so this waits until any running poll finishes.
        _gate.Wait();
        try { _disposed = true; _states.Clear(); } finally { _gate.Release(); }
    }
}
