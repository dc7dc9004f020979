using System;
using App.Devices;

namespace DeviceProtocol3;

/// <summary>
/// Turns the voltage replies of HID++ 2.0 feature 0x1001 (battery voltage) and 0x1F20 (ADC
/// measurement) into readings: a big-endian millivolt value and a flags byte, the percentage
/// taken from the voltage curve of FrameCodec.
/// </summary>
internal static class ReadingCalculator
{
    /// <summary>
    /// An ADC frame counts when it holds the voltage and flags, the link bit (bit 0) is set and the
    /// voltage lies in the range FrameCodec accepts (2500-4500 mV).
    /// </summary>
    internal static bool IsValidFrame(ReadOnlySpan<byte> frame)
        => frame.Length >= 3 && (frame[2] & 1) != 0 && Millivolts(frame) is >= 2500 and <= 4500;

    internal static BatteryReading2? CalculateFromFrame(int pid, int feature, ReadOnlySpan<byte> frame, BatteryReadingCache cache)
    {
        if (frame.Length < 3)
        {
            return null;
        }
        int millivolts = Millivolts(frame);
        if (millivolts <= 0)
        {
            return null;
        }
        byte flags = frame[2];
        BatteryState state;
        if (feature == 7968)
        {
            // 0x1F20: bit 1 charging, bit 2 charge complete.
            state = (flags & 4) != 0 ? BatteryState.Full : (flags & 2) != 0 ? BatteryState.Charging : BatteryState.Discharging;
        }
        else
        {
            // 0x1001: the charge status in bits 0-2 counts only while bit 7 (external power) is
            // set; 0 is charging, 1 end of charge.
            state = (flags & 0x80) == 0 ? BatteryState.Discharging : (flags & 7) switch
            {
                0 => BatteryState.Charging,
                1 => BatteryState.Full,
                _ => BatteryState.Unknown,
            };
        }
        BatteryReading2 reading = new BatteryReading2(FrameCodec.ToPercent(millivolts), state, millivolts, true);
        cache.RecordReading(reading);
        return reading;
    }

    private static int Millivolts(ReadOnlySpan<byte> frame) => (frame[0] << 8) | frame[1];
}
