/*
 * Immutable parsed reply holding command, value and optional charge state, with derived offline
 * and charging flags.
 */
namespace DeviceProtocol
{
    internal readonly record struct BatteryReport2(
        byte Command,
        byte Value,
        byte ChargeState = 0)
    {
        public bool IsOffline => Command == WobProtocolHelpers.CommandStatus && Value == 0;
        public bool IsCharging => ChargeState == 2;
    }
}
