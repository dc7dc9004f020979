namespace DeviceProtocol3;

/// <summary>Role key under which HidBatteryMonitor registers the Logitech devices it reads.</summary>
internal static class DeviceRoleKeys
{
    internal const string DefaultMouseRole = "mouse";
}
