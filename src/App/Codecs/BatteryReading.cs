namespace App.Codecs;

/// <summary>
/// A single battery percentage reading, including charging state, display name,
/// and matched device model.
/// <para>
/// Immutable record type with structural equality. Supports deconstruction via
/// positional properties (Percent, IsCharging, DisplayName, Model, HasChargingState).
/// Construct with object creation syntax: <c>new BatteryReading(percent, isCharging, displayName) { Model = model }</c>.
/// </para>
/// </summary>
internal readonly record struct BatteryReading(
    int Percent,
    bool IsCharging,
    string DisplayName,
    DeviceModel2? Model = null,
    bool HasChargingState = true);
