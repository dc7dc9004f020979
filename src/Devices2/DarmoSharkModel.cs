namespace Devices2;

/// <summary>The DarmoShark query profiles of DarmoSharkProtocol.</summary>
internal enum DarmoSharkModel
{
    M9,
    M5ProDischarging,
    M5ProCharging,
    M2Pro,
}
