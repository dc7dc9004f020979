/*
 * Decides whether background work may proceed by comparing an idle count from IPortReader with a
 * configured inactivity threshold. Each read of IsPaused recomputes the state, and every pause or
 * resume transition bumps PauseVersion or ResumeVersion and logs. Callers detect a resume by
 * comparing versions, and diagnostics are throttled to one per minute each.
 */
using Localization;

namespace Core;

public sealed class IdleMonitor
{
#region Public and internal API
    private readonly IPortReader IdleTracker;
    private readonly Func<(bool Enabled, int Minutes)> InactivityThresholdSettings;
    private readonly Action<string> Diagnostic;
    private readonly object StateLock = new();
    private bool Paused;
    private long ResumeCount;
    private long PauseCount;
    /// <summary>
    /// Tick of the last log; MinValue means never, so the first log is always due.
    /// </summary>
    private long LastIdleInputLog = long.MinValue;
    private long LastInactiveBlockLog = long.MinValue;

    public IdleMonitor(IPortReader input, Func<(bool Enabled, int Minutes)> settings, Action<string> log)
    {
        IdleTracker = input;
        InactivityThresholdSettings = settings;
        Diagnostic = log;
    }

    public long ResumeVersion
    {
        get
        {
            lock (StateLock)
            {
                return ResumeCount;
            }
        }
    }

    public long PauseVersion
    {
        get
        {
            lock (StateLock)
            {
                return PauseCount;
            }
        }
    }

    public bool Enabled => InactivityThresholdSettings().Enabled;

    public static bool IsAllowedInterval(int value)
    {
        return value is 5 or 10 or 30 or 60 or 180;
    }

    public static int NormalizeInterval(int value)
    {
        // Any other value falls back to 5 minutes; e.g. 15 becomes 5.
        return IsAllowedInterval(value) ? value : 5;
    }

    public static uint SubtractUnsigned(uint current, uint last)
    {
        // In the default unchecked context this wraps modulo 2^32, so current 5 and last
        // 4294967295 give 6.
        return current - last;
    }
#endregion
#region Private methods
    /// <summary>
    /// Each read samples input and may change Paused, the counters and the log.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            lock (StateLock)
            {
                (bool enabled, int minutes) settings = InactivityThresholdSettings();
                bool paused = false;
                if (settings.enabled)
                {
                    // A failed read leaves paused false, so missing input never blocks work.
                    if (IdleTracker.TryReadCount(out uint idle))
                    {
                        // Compared in milliseconds: 10 minutes gives 600000.
                        paused = idle >= (uint)(NormalizeInterval(settings.minutes) * 60000);
                    }
                    else if (IsLogDue(ref LastIdleInputLog))
                    {
                        Diagnostic(StringTable.InputIdleSignalUnavailable());
                    }
                }

                if (paused != Paused)
                {
                    Paused = paused;
                    if (!paused)
                    {
                        // Paused starts false, so ResumeCount only grows after a pause.
                        ResumeCount++;
                    }
                    else
                    {
                        PauseCount++;
                    }

                    Diagnostic(paused ? StringTable.InputActivityInactivePaused() : StringTable.InputActivityResumed());
                }

                return paused;
            }
        }
    }

    public bool CanProceed(string operation)
    {
        if (!IsPaused)
        {
            return true;
        }

        // IsPaused has already released the lock; it is retaken only to update the throttle field.
        lock (StateLock)
        {
            if (IsLogDue(ref LastInactiveBlockLog))
            {
                Diagnostic(StringTable.BatteryBlockedDuringInactivity() + operation);
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true and records now once 60000 ms have passed since last; both callers hold
    /// StateLock, so the ref update is serialized.
    /// </summary>
    private static bool IsLogDue(ref long last)
    {
        long now = Environment.TickCount64;
        if (last != long.MinValue && now - last < 60000)
        {
            return false;
        }

        last = now;
        return true;
    }
#endregion
}
