namespace BatteryProtocol
{
    /// <summary>
    /// How a Roccat device is linked: through its 2.4G receiver or over Bluetooth.
    /// </summary>
    internal enum DeviceSyncMode
    {
        TwoPointFourGhz = 0,
        Bluetooth = 1,
    }

    /// <summary>
    /// Separators of the identity string HidDeviceProbe builds from a candidate set.
    /// </summary>
    internal static class PingProtocolConstants
    {
        internal const string ResponseSeparator = ";";
        internal const string IdentityFieldSeparator = "|";
    }

    /// <summary>
    /// Where ComPortScanner finds a serial device's COM port name, and the hardware id it looks
    /// for (Sony's vendor id, the devices HidBatteryProvider5 probes).
    /// </summary>
    internal static class PingSerialPortProtocol
    {
        internal const string ParametersPath = @"SYSTEM\CurrentControlSet\Enum\";
        internal const string ParametersSuffix = @"\Device Parameters";
        internal const string PortNameValue = "PortName";
        internal const string HardwareIdentifier = "VID_054C";
    }
}
