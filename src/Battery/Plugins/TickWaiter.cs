/*
 * Supplies milliseconds since system start and a delay that ends early, with an exception, once
 * the token is cancelled.
 */
using System;
using System.Threading;
using Devices;

#nullable enable

namespace Battery.Plugins;

/// <summary>
/// Represents a native millisecond clock.
/// </summary>
internal sealed class TickWaiter : ITimeSource {
    public long Milliseconds => Environment.TickCount64;

    public void Delay(int ms, CancellationToken token) {
        // WaitOne returns true only when cancellation signals the handle before ms elapses; a
        // timeout returns false and the method simply returns.
        if (token.WaitHandle.WaitOne(ms)) {
            token.ThrowIfCancellationRequested();
        }
    }
}
