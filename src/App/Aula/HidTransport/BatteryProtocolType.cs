namespace Devices2;

/// <summary>
/// The battery query variants BatteryCommands knows; the provider remembers the last one that answered.
/// </summary>
internal enum BatteryProtocolType
{
    BraveWhaleLegacy,
    BraveWhaleVariant9A,
    BraveWhaleMx82,
}
