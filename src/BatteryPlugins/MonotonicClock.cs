/*
 * Implements IClock with the system UTC clock and Task.Delay, and declares an immutable record
 * holding one device's battery reading and flags.
 */
using DeviceProtocol2;

namespace BatteryPlugins
{
    internal sealed class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            // A canceled token ends the delay as a canceled task.
            return Task.Delay(delay, cancellationToken);
        }
    }
}

namespace DeviceProtocol3
{
    internal sealed record DeviceSnapshot(
        string ModelKey,
        BatteryStatus3 Reading,
        int? RetainedBattery,
        DateTimeOffset? SampleTime,
        bool IsCached,
        bool ProtocolValidated);
}
