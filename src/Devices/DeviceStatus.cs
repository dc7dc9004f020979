namespace Devices;

/// <summary>Discovered Bluetooth adapter snapshot row.</summary>
internal sealed record DeviceStatus(
    DeviceIdentity2 Identity,
    string DeviceId,
    bool Fresh,
    int Percent,
    bool Charging = false);
