/*
 * Reads the battery level, and the charging state for models that ask for it, from candidate
 * devices through IDeviceTransport control requests. FindDevices lists the candidates. ReadAll
 * gives each candidate its own time budget and passes it to ReadOne, which tries up to
 * ControlProtocol.MaxAttempts times. Cancellation and PauseGate checks run before each transport
 * call and around each retry wait, and they end the whole read by throwing.
 */
using Core;

namespace DeviceProtocol2;

/// <summary>
/// Mision 厂商读取编排器。
/// 它只把候选设备交给传输接口的高层请求方法，不直接创建原始 USB 句柄。
/// </summary>
internal sealed class BatteryReader
{
    private readonly IDeviceTransport _transport;
    private readonly TimeProvider _time;
    private readonly Action<int, CancellationToken> _delay;

    public BatteryReader(
        IDeviceTransport transport,
        TimeProvider? time = null,
        Action<int, CancellationToken>? delay = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _time = time ?? TimeProvider.System;
        // The default wait returns after the full timeout, or throws as soon as the token is
        // cancelled.
        _delay = delay ?? ((milliseconds, cancellationToken) =>
        {
            if (cancellationToken.WaitHandle.WaitOne(milliseconds))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        });
    }

    public IReadOnlyList<DeviceRecord> FindDevices()
    {
        return _transport.EnumerateCandidates();
    }

    /// <summary>
    /// Returns one result per candidate, in input order. Each candidate gets a fresh start
    /// timestamp, so TotalBudgetMs limits each device on its own, not the whole pass.
    /// </summary>
    public IReadOnlyList<ReadResult> ReadAll(
        IReadOnlyList<DeviceRecord> candidates,
        CancellationToken cancellationToken)
    {
        var results = new List<ReadResult>(candidates.Count);

        foreach (var candidate in candidates)
        {
            ThrowIfCancellationRequested(cancellationToken);
            results.Add(ReadOne(candidate, _time.GetTimestamp(), cancellationToken));
        }

        return results;
    }

    /// <summary>
    /// With 2800 ms of 3000 elapsed this gives 200, and after 3200 ms it clamps to 0.
    /// </summary>
    private int RemainingMs(long startedAt)
    {
        var elapsedMs = _time.GetElapsedTime(startedAt).TotalMilliseconds;
        return (int)Math.Clamp(ControlProtocol.TotalBudgetMs - elapsedMs, 0, ControlProtocol.TotalBudgetMs);
    }

    private static void ThrowIfCancellationRequested(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// Only a parsed and accepted battery reply ends the loop early with success. Otherwise the
    /// last attempt's responses and error go into a failure result.
    /// </summary>
    private ReadResult ReadOne(DeviceRecord candidate, long startedAt, CancellationToken cancellationToken)
    {
        var error = string.Empty;
        var batteryControlResponse = Array.Empty<byte>();
        var chargingControlResponse = Array.Empty<byte>();
        var attemptNumber = 0;

        for (var attempt = 1; attempt <= ControlProtocol.MaxAttempts; attempt++)
        {
            ThrowIfCancellationRequested(cancellationToken);
            var remainingMs = RemainingMs(startedAt);
            if (remainingMs <= 0)
            {
                error = $"候选总耗时预算 {ControlProtocol.TotalBudgetMs}ms 已耗尽。";
                break;
            }

            attemptNumber = attempt;
            var isCharging = false;
            var hasChargingState = false;
            chargingControlResponse = Array.Empty<byte>();

            // A failed charging read does not stop the battery read, whose TryRead reassigns
            // error. In that case isCharging stays false.
            if (candidate.Model.QueryCharging)
            {
                ThrowIfCancellationRequested(cancellationToken);
                // The timeout is capped by the budget: with 200 ms left the request waits 200 ms,
                // not 500.
                var chargingRequest = ControlProtocol.ChargingControlRequest with
                {
                    TimeoutMs = Math.Min(ControlProtocol.ControlTimeoutMs, remainingMs),
                };

                if (_transport.TryRead(candidate, chargingRequest, out chargingControlResponse, out var chargingError))
                {
                    hasChargingState = ControlProtocol.TryParseChargingState(chargingControlResponse, out isCharging, out error);
                }
                else
                {
                    error = chargingError;
                }
            }

            ThrowIfCancellationRequested(cancellationToken);
            // The budget is checked again because the charging request may have used it up. If it
            // has, no retry wait happens and the next pass breaks out of the loop.
            remainingMs = RemainingMs(startedAt);
            if (remainingMs <= 0)
            {
                error = $"候选总耗时预算 {ControlProtocol.TotalBudgetMs}ms 已耗尽。";
            }
            else
            {
                var batteryRequest = ControlProtocol.BatteryControlRequest with
                {
                    TimeoutMs = Math.Min(ControlProtocol.ControlTimeoutMs, remainingMs),
                };
                if (_transport.TryRead(candidate, batteryRequest, out batteryControlResponse, out error)
                    && ControlProtocol.TryParseBatteryStatus(batteryControlResponse, out var battery, out error))
                {
                    // For models that reject 0%, such a reading counts as a failed attempt and is
                    // retried.
                    if (candidate.Model.AcceptZeroPercent || battery.Percent > 0)
                    {
                        // hasChargingState tells the caller whether IsCharging came from a parsed
                        // reply or is only the default false.
                        return new ReadResult(
                            candidate,
                            true,
                            battery with { IsCharging = isCharging },
                            batteryControlResponse,
                            chargingControlResponse,
                            hasChargingState,
                            attempt,
                            string.Empty);
                    }

                    error = "设备返回 0%，但当前璧玉型号不允许 0% 结果。";
                }
            }

            // The pause policy version is read before the wait. If it changes during the wait, the
            // read aborts with PauseBlockedException instead of retrying.
            if (attempt < ControlProtocol.MaxAttempts && RemainingMs(startedAt) > 0)
            {
                ThrowIfCancellationRequested(cancellationToken);
                var policy = PauseGate.Policy;
                var pauseVersion = policy?.PauseVersion ?? 0L;
                _delay(Math.Min(100, RemainingMs(startedAt)), cancellationToken);
                ThrowIfCancellationRequested(cancellationToken);
                if (policy is not null && policy.PauseVersion != pauseVersion)
                {
                    throw new PauseBlockedException();
                }
            }
        }

        // HasChargingState is false here even if a charging reply was parsed.
        return new ReadResult(
            candidate,
            false,
            default,
            batteryControlResponse,
            chargingControlResponse,
            HasChargingState: false,
            attemptNumber,
            error);
    }
}
