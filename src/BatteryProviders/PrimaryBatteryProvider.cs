using EasyBluetooth.Services.Providers;

namespace BatteryProviders
{
    /// <summary>
    /// A provider that reads through the system Bluetooth radio ahead of every other kind:
    /// BatteryMonitor lists these first and runs them only while system Bluetooth is allowed.
    /// </summary>
    public interface PrimaryBatteryProvider : IBatteryProvider
    {
    }
}
