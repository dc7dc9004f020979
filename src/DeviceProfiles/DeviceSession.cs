/*
 * Serializes device access: each RunExclusiveAsync call waits on a one-slot semaphore, opens a
 * fresh feature-report device, passes a new MouseDevice wrapping it to the operation, and disposes
 * the device before releasing the gate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Plugins;

namespace DeviceProfiles;

public sealed class DeviceSession
{
    private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

    public async Task RunExclusiveAsync(Func<MouseDevice, CancellationToken, Task> operation, CancellationToken cancellationToken = default(CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(operation, StringTable.bGC());
        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            await using FeatureReportDevice device = await FeatureReportDevice.OpenAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            await operation(new MouseDevice(device), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
