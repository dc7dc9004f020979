#nullable enable


namespace DeviceProtocol2
{
    /// <summary>
    /// Battery / charging / sleeping snapshot for a paired peripheral. The optional VID/PID and ModelKey
    /// fields identify the device a reading belongs to.
    /// </summary>
    internal sealed record BatteryStatus3(
        int? Battery,
        bool? Charging,
        bool Sleeping = false,
        bool IsChargingSentinel = false,
        ushort? VendorId = null,
        ushort? ProductId = null,
        string? ModelKey = null)
    {
        /// <summary>
        /// False when no charge level was read; Charging, Sleeping and device identity may still be
        /// set without a level.
        /// </summary>
        public bool HasBatterySample => Battery.HasValue;
    }
}
