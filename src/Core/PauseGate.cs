/*
 * Carries an IdleMonitor in an AsyncLocal, so code inside a lease can check inactivity without
 * being handed the monitor. ApplyPolicy installs it and returns a disposable that restores the
 * previous one. WaitWhilePaused blocks until work may resume, and ThrowIfDisallowed aborts with
 * PauseBlockedException.
 */
using System.Threading;
using Localization;

namespace Core;

internal static class PauseGate
{
#region Public and internal API
    /// <summary>
    /// Values flow into awaited continuations and tasks started under them, but a value set inside
    /// an async method does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<IdleMonitor> AccessPolicy = new();

    public static IdleMonitor Policy => AccessPolicy.Value;

    public static IDisposable ApplyPolicy(IdleMonitor policy)
    {
        IdleMonitor previous = AccessPolicy.Value;
        AccessPolicy.Value = policy;
        return new PolicyRestorer(previous);
    }

    /// <summary>
    /// False when no policy is installed.
    /// </summary>
    public static bool IsPaused => AccessPolicy.Value?.IsPaused == true;

    public static void WaitWhilePaused(CancellationToken cancellationToken)
    {
        while (IsPaused)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Polls every 2 seconds; cancellation wakes the wait early and the next check throws.
            cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
        }

        cancellationToken.ThrowIfCancellationRequested();
    }

    public static void ThrowIfDisallowed()
    {
        // With no policy the result is null, not false, so nothing is thrown.
        if (AccessPolicy.Value?.CanProceed(StringTable.NarratorIdleActive()) == false)
        {
            throw new PauseBlockedException();
        }
    }
#endregion
#region Private methods
    private sealed class PolicyRestorer : IDisposable
    {
        private IdleMonitor Previous;
        public PolicyRestorer(IdleMonitor previous) => Previous = previous;
        /// <summary>
        /// Restores unconditionally, so nested leases must be disposed in reverse order.
        /// </summary>
        public void Dispose() => AccessPolicy.Value = Previous;
    }
#endregion
}
