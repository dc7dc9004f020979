/*
 * Keeps a static color applied on the device. ApplyProfile stores a cloned profile only when
 * lighting and keep-alive are both enabled. After Start, a background loop re-sends that profile's
 * static color through the command service once per second. The stored profile, the failure count
 * and the status text are read and written under syncRoot. The loop takes a fresh clone on each
 * pass, so a later ApplyProfile takes effect on the next tick. Status changes raise StatusChanged,
 * and Dispose cancels the loop and resets the status.
 */
using EasyBluetooth.Services;
using Localization;

namespace App.Battery.Protocol
{
    public sealed class LightingKeepAlive : IDisposable
    {
        private const int PollingIntervalMilliseconds = 1_000;
        private static readonly string InactiveStatusText = StringTable.aRj();
        private readonly CobraCommandService mouseCommandService;
        private readonly object syncRoot = new();
        private string statusText = InactiveStatusText;
        private CancellationTokenSource monitorCancellationTokenSource;
        private Task monitorTask;
        private DeviceProfile2 lightingPreviewState;
        /// <summary>
        /// Counts exceptions in a row from sending the color. A success or a new ApplyProfile call
        /// resets it, and it controls how often warnings are logged.
        /// </summary>
        private int consecutiveControlFailures;
        private bool disposed;
        private EventHandler statusChanged;

        public LightingKeepAlive(CobraCommandService commandService)
        {
            mouseCommandService = commandService ?? throw new ArgumentNullException(StringTable.aRK());
        }

        public event EventHandler StatusChanged
        {
            // Lock-free compare-and-swap loop: if another thread changed the delegate between the
            // read and the swap, the loop retries, so no concurrent subscription or removal is
            // lost.
            add
            {
                EventHandler eventHandler = statusChanged;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref statusChanged, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
            remove
            {
                EventHandler eventHandler = statusChanged;
                EventHandler eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref statusChanged, value2, eventHandler2);
                }
                while (eventHandler != eventHandler2);
            }
        }

        public string StatusText
        {
            get
            {
                lock (syncRoot)
                {
                    return statusText;
                }
            }
        }

        public void Start()
        {
            lock (syncRoot)
            {
                // Start runs only once per instance: a second call, or a call after Dispose, does
                // nothing, so only one monitor loop ever exists.
                if (disposed || monitorTask != null)
                {
                    return;
                }

                monitorCancellationTokenSource = new CancellationTokenSource();
                monitorTask = Task.Run(() => BeginMonitorLoop(monitorCancellationTokenSource.Token));
            }
        }

        public void ApplyProfile(DeviceProfile2 profile)
        {
            ThrowIfDisposed();

            // A null profile, disabled lighting or keep-alive switched off all clear the stored
            // state, and the loop then stops sending anything.
            if (profile?.LightingEnabled == true && profile.KeepStaticColorAlive)
            {
                lock (syncRoot)
                {
                    lightingPreviewState = profile.Clone();
                    // Resetting here makes log throttling begin again for the new profile.
                    consecutiveControlFailures = 0;
                }

                UpdateStatus(StringTable.aRk());
                Logger.Info($"{StringTable.aRL()}{profile.StaticColor.ToHexString()}{StringTable.ald()}{profile.BrightnessPercent}");
                return;
            }

            lock (syncRoot)
            {
                lightingPreviewState = null;
                consecutiveControlFailures = 0;
            }

            UpdateStatus(InactiveStatusText);
            Logger.Info(StringTable.aRm());
        }

        public void Dispose()
        {
            CancellationTokenSource cancellationTokenSource;
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
                lightingPreviewState = null;
                cancellationTokenSource = monitorCancellationTokenSource;
                monitorCancellationTokenSource = null;
            }

            try
            {
                // Cancelling wakes the pending Task.Delay so the loop exits. Exceptions are
                // swallowed so Dispose still resets the status.
                cancellationTokenSource?.Cancel();
                cancellationTokenSource?.Dispose();
            }
            catch
            {
            }

            UpdateStatus(InactiveStatusText);
        }

        /// <summary>
        /// On each pass the loop skips sending when no profile is stored and then waits one second.
        /// Cancellation during the wait ends the loop. Cancellation rethrown from
        /// ApplyStaticColorAsync also leaves the loop, ending the task.
        /// </summary>
        private async Task BeginMonitorLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                DeviceProfile2 profile = GetLightingPreviewState();
                if (profile != null)
                {
                    await ApplyStaticColorAsync(profile, cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    await Task.Delay(PollingIntervalMilliseconds, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ApplyStaticColorAsync(DeviceProfile2 profile, CancellationToken cancellationToken)
        {
            try
            {
                // Only the snapshot's StaticColor is sent here. A false result changes neither the
                // failure count nor the status.
                bool success = await mouseCommandService.TryExecuteAsync(
                    (controller, token) => controller.SetStaticColor(profile.StaticColor, token),
                    cancellationToken).ConfigureAwait(false);
                if (success)
                {
                    lock (syncRoot)
                    {
                        consecutiveControlFailures = 0;
                    }

                    UpdateStatus(StringTable.aRk());
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation stops the loop instead of being counted as a
                // device failure.
                throw;
            }
            catch (Exception exception)
            {
                int failureCount;
                lock (syncRoot)
                {
                    consecutiveControlFailures++;
                    failureCount = consecutiveControlFailures;
                }

                // Throttles warnings: with failures numbered 1 to 20, only 1, 10 and 20 are
                // logged.
                if (failureCount == 1 || (failureCount % 10) == 0)
                {
                    Logger.Warning($"{StringTable.bVB()}{failureCount}{StringTable.RI()}{exception.Message}");
                }

                UpdateStatus(IsExpectedRuntimeFailure(exception) ? StringTable.bVc() : StringTable.bVC() + exception.Message);
            }
        }

        private DeviceProfile2 GetLightingPreviewState()
        {
            lock (syncRoot)
            {
                // Returns a copy so the loop works on a snapshot that concurrent ApplyProfile
                // calls cannot change.
                return lightingPreviewState?.Clone();
            }
        }

        private void UpdateStatus(string nextStatusText)
        {
            bool changed;
            lock (syncRoot)
            {
                // The event is raised outside the lock and only on an ordinal text change, so the
                // same success status set every second does not notify subscribers again.
                changed = !string.Equals(statusText, nextStatusText, StringComparison.Ordinal);
                statusText = nextStatusText;
            }

            if (changed)
            {
                statusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(StringTable.aRN());
            }
        }

        /// <summary>
        /// Matches the message case-insensitively against three fixed substrings; a null message
        /// counts as empty.
        /// </summary>
        private static bool IsExpectedRuntimeFailure(Exception exception)
        {
            string message = exception.Message ?? string.Empty;
            return message.Contains(StringTable.aRn(), StringComparison.OrdinalIgnoreCase)
                || message.Contains(StringTable.aRO(), StringComparison.OrdinalIgnoreCase)
                || message.Contains(StringTable.aRo(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
