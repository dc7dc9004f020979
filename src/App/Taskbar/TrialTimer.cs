/*
 * Tracks a one-minute trial window against an injectable millisecond clock, which defaults to
 * Environment.TickCount64. Start opens the window, and Stop or a confirmed TryEndTrial closes it.
 */
using System;

namespace App.Taskbar;

public sealed class TrialTimer
{
    private readonly Func<long> clock;
    private long? trialStart;

    public TrialTimer(Func<long>? milliseconds = null)
    {
        this.clock = milliseconds ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// An unstarted timer gives 0; otherwise the value is 60000 minus elapsed time, clamped to
    /// 0..60000.
    /// </summary>
    public long RemainingMilliseconds => trialStart is not { } start ? 0L : Math.Clamp(60000L - (clock() - (long)start), 0L, 60000L);

    /// <summary>
    /// Rounds up, so 1 ms left counts as 1 second and IsTrial stays true.
    /// </summary>
    public int RemainingSeconds => (int)((RemainingMilliseconds + 999L) / 1000L);

    public bool IsTrial => RemainingSeconds > 0;

    public void Start()
    {
        trialStart = clock();
    }

    public void Stop()
    {
        trialStart = null;
    }

    public bool HasAccess(bool isPremium, bool isEnabled)
    {
        return isPremium && isEnabled || IsTrial;
    }

    public bool TryEndTrial(bool confirmed)
    {
        if (!confirmed || !IsTrial) return false;
        this.Stop();
        return true;
    }
}
