/*
 * Runs verification of the two entitlement entries. VerifyAsync fetches entry 1 (Vip) and then
 * entry 2 (Addon) through fetchSubscription, merges each result into a new clone of the state and
 * publishes it. RunWithRetriesAsync repeats a verification pass supplied by the caller after each
 * delay in RetryDelays, as long as isAnyUnverified still returns true. Delays, clock, publishing
 * and diagnostics are all passed in, so the class holds no state of its own.
 */
namespace Localization2;

/// <summary>
/// 管理授权状态的静默验证：对 Vip / Addon 两个条目逐一调用授权 API，使用 5s → 30s → 2min
/// 的退避重试；两条目均验证通过，或调度器退出时立即结束。
/// 实现为纯静态方法并接受可注入的延迟/时钟，便于单元测试控制时间流。
/// </summary>
internal static class VerificationRetry
{
    /// <summary>
    /// With real delays this allows at most three retries, and the last one starts no earlier than
    /// 2 min 35 s (5 + 30 + 120 s) after the first wait.
    /// </summary>
    public static readonly TimeSpan[] RetryDelays = new[]
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2)
    };

    /// <summary>
    /// Returns true when either entry's Verification is anything other than PowerState.Fast.
    /// </summary>
    public static bool HasAnyVerifiedSubscription(EntitlementState entitlement)
    {
        return entitlement.Vip.Verification != PowerState.Fast ||
               entitlement.Addon.Verification != PowerState.Fast;
    }

    /// <summary>
    /// 逐一等待调度槽位，并在命中时回调。
    /// 返回实际发生的重试次数。
    /// </summary>
    public static async Task<int> RunWithRetriesAsync(
        Func<bool> isAnyUnverified,
        Func<CancellationToken, Task> verifyAllAsync,
        Func<TimeSpan, CancellationToken, Task> delayFunc,
        Action<int> onAttempt,
        CancellationToken cancellationToken)
    {
        var retryCount = 0;
        foreach (var interval in RetryDelays)
        {
            // The condition is checked before and after each wait, so work finished in the
            // meantime ends the loop with no further attempt. Cancellation throws
            // OperationCanceledException instead of returning a count.
            cancellationToken.ThrowIfCancellationRequested();
            if (!isAnyUnverified())
            {
                break;
            }

            await delayFunc(interval, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (!isAnyUnverified())
            {
                break;
            }

            // The count goes up before the callback, so onAttempt receives 1, 2, 3 and the result
            // equals the number of verifyAllAsync calls.
            onAttempt(++retryCount);
            await verifyAllAsync(cancellationToken).ConfigureAwait(false);
        }

        return retryCount;
    }

    /// <summary>
    /// 逐条目调用授权 API 并返回合并后的状态。
    /// </summary>
    public static async Task<EntitlementState> VerifyAsync(
        EntitlementState entitlement,
        bool requireVerified,
        Func<int, CancellationToken, Task<ProductEntitlement>> fetchSubscription,
        Func<bool> shouldContinue,
        Action<EntitlementState> onSinglePublished,
        Action<int, string, Exception?> diagnostic,
        Func<DateTimeOffset> clock,
        CancellationToken cancellationToken)
    {
        // Without requireVerified, both entries are reset to Normal on clones, so each is fetched
        // again and the caller's objects stay unchanged.
        if (!requireVerified)
        {
            var reset = entitlement.Clone();
            var vip = entitlement.Vip.Clone();
            vip.Verification = PowerState.Normal;
            reset.Vip = vip;
            var addon = entitlement.Addon.Clone();
            addon.Verification = PowerState.Normal;
            reset.Addon = addon;
            entitlement = reset;
        }

        foreach (var entry in new[] { 1, 2 })
        {
            if (!shouldContinue())
            {
                return entitlement;
            }

            var currentEntry = entry == 1 ? entitlement.Vip : entitlement.Addon;
            if (requireVerified && currentEntry.Verification == PowerState.Fast)
            {
                continue;
            }

            ProductEntitlement resultEntry;
            if (cancellationToken.IsCancellationRequested)
            {
                resultEntry = currentEntry.Clone();
                resultEntry.Verification = PowerState.Normal;
                resultEntry.FailureReason = EntitlementVerificationStrings.CalibrationShuttingDown;
            }
            else
            {
                try
                {
                    resultEntry = await fetchSubscription(entry, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A failure keeps the old entry data and adds a reason: the exception's Reason
                    // for EntitlementException, a timeout reason for cancellation, and a generic
                    // reason otherwise.
                    resultEntry = currentEntry.WithFailure(ex is EntitlementException check
                        ? check.Reason
                        : ex is OperationCanceledException
                            ? EntitlementVerificationStrings.CalibrationVerificationTimedOut
                            : EntitlementVerificationStrings.CalibrationVerificationFailed);
                    diagnostic(entry, EntitlementVerificationStrings.ApiRequestFailed, ex);
                }
            }

            // This is checked again after the await, so a late result is dropped and the state
            // from before this entry is returned.
            if (!shouldContinue())
            {
                diagnostic(entry, EntitlementVerificationStrings.NotPublished, null);
                return entitlement;
            }

            var updated = entitlement.Clone();
            if (entry == 1)
            {
                updated.Vip = resultEntry;
            }
            else
            {
                updated.Addon = resultEntry;
            }

            // Each entry is published as soon as it is merged, so subscribers may first see only
            // Vip updated. A subscriber that throws is logged and does not stop the second entry.
            entitlement = updated.WithVerificationAt(clock());
            try
            {
                onSinglePublished(entitlement);
            }
            catch (Exception ex)
            {
                diagnostic(entry, EntitlementVerificationStrings.ResultPublishFailed, ex);
            }
        }

        return entitlement;
    }
}
