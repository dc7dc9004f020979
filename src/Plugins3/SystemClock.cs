/*
 * Provides the real system clock: elapsed milliseconds from the tick count, the current UTC time,
 * and a delay that cancellation can cut short.
 */
using App.Devices;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Plugins3;

/// <summary>Real system clock.</summary>
internal sealed class SystemClock : IClock
{
    public long Milliseconds => Environment.TickCount64;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public void Delay(int milliseconds, CancellationToken cancellationToken)
    {
        // Returns true only when the token is cancelled before the timeout, so a cancelled wait
        // throws instead of returning.
        if (cancellationToken.WaitHandle.WaitOne(milliseconds))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
