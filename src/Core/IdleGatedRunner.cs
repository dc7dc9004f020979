/*
 * Serializes idle-aware work behind a one-slot semaphore and skips it while the IdleMonitor
 * reports inactivity. Each call may run an immediate delegate, then a queued one, then the resumed
 * callback. Counters let callers that waited on the gate skip work another caller already did,
 * while a new resume from the monitor forces both to run.
 */
using System.Threading;

namespace Core;

internal sealed class IdleGatedRunner
{
#region Public and internal API
    private readonly IdleMonitor IdlePolicy;
    private readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Last IdleMonitor.ResumeVersion whose resume was handled.
    /// </summary>
    private long ResumeProcessed;
    private long ResumeRequested;
    private long PauseProcessed;

    public IdleGatedRunner(IdleMonitor idle) => IdlePolicy = idle;

    public async Task RunWhenIdleAsync(bool run, bool immediate, string operation, Func<Task> immediateWork, Func<Task> queuedWork, Action resumed, CancellationToken cancellationToken)
    {
        // Snapshots taken before waiting; e.g. two callers read 4, the first runs and makes it 5,
        // the second then sees a mismatch and skips.
        long resume = Interlocked.Read(in ResumeRequested);
        long pause = Interlocked.Read(in PauseProcessed);
        if (!IdlePolicy.CanProceed(operation))
        {
            return;
        }

        // The wait sits outside the try, so a cancelled wait, which never took the slot, never
        // reaches Release.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only the pause exception is swallowed; plain OperationCanceledException still
            // propagates.
            try
            {
                if (!IdlePolicy.CanProceed(operation))
                {
                    return;
                }

                long currentResume = IdlePolicy.ResumeVersion;
                bool resumedNow = currentResume > ResumeProcessed;
                // && binds before ||, so a resume runs the work whatever run is.
                bool immediateRun = resumedNow || run && resume == ResumeRequested;
                bool queuedRun = resumedNow || immediate && pause == PauseProcessed;
                using IDisposable lease = PauseGate.ApplyPolicy(IdlePolicy);
                if (immediateRun)
                {
                    await immediateWork().ConfigureAwait(false);
                    _ = Interlocked.Increment(ref ResumeRequested);
                }

                if (!IdlePolicy.CanProceed(operation))
                {
                    return;
                }

                if (queuedRun)
                {
                    await queuedWork().ConfigureAwait(false);
                    _ = Interlocked.Increment(ref PauseProcessed);
                }

                // If the monitor has paused again, ResumeProcessed stays behind and a later call
                // treats the resume as new.
                if (resumedNow && !IdlePolicy.IsPaused)
                {
                    ResumeProcessed = currentResume;
                    resumed();
                }
            }
            catch (PauseBlockedException)
            {
            }
        }
        finally
        {
            _ = Gate.Release();
        }
    }
#endregion
}
