namespace App.Codecs;

// One validated reading from the receiver: battery fill plus optional charging state.
internal sealed record BatteryReading2(int Percent, bool? Charging);
