using System.Buffers.Binary;
using HidSharp;
using HidSharp.Reports;
using System.Collections.Concurrent;

namespace Devices2;

/// <summary>
/// Событие батареи из HID-пакета.
/// </summary>
/// <param name="Raw">Сырое значение: биты 0..6 процент, бит 7 зарядка.</param>
/// <param name="ReportOffset">Смещение значения в input-пакете.</param>
internal readonly record struct BatteryReading(byte Raw, int ReportOffset)
{
    /// <summary>
    /// The low seven bits hold the percent, so a raw 0xD5 reads as 85 percent and charging.
    /// </summary>
    public int Percent => Raw & 0x7F;

    /// <summary>
    /// Bit 7 is the charging flag and is independent of the percent bits.
    /// </summary>
    public bool IsCharging => (Raw & 0x80) != 0;
}
