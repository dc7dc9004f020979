/*
 * Battery reading: percent, charging flag and the raw byte decoded.
 */
namespace App.Codecs;

internal readonly record struct BatteryLevel(
    int Percent,
    bool IsCharging,
    byte RawBattery);
