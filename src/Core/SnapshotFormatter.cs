using System.Security;
using System.Text;
using App.Controls;

namespace Core;

/// <summary>One exported device as the external displays (RTSS, AIDA64) show it.</summary>
public sealed class BluetoothDeviceInfo
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string? RenamedName { get; init; }
    public string Status { get; init; } = string.Empty;
    public string ConnectionStatus { get; init; } = string.Empty;
    public int? Battery { get; init; }
    public bool IsCharging { get; init; }
    public bool IsSleeping { get; init; }
    public bool IsBatteryUnsupported { get; init; }
    public int? AirPodsLeftBattery { get; init; }
    public int? AirPodsRightBattery { get; init; }
    public int? AirPodsCaseBattery { get; init; }

    public string DisplayName => string.IsNullOrWhiteSpace(RenamedName) ? Name : RenamedName;
}

/// <summary>
/// Turns the exported devices into the texts of the external displays: the RTSS on-screen text,
/// the AIDA64 sensor-values block that RTSS reads, and the AIDA64 import values.
/// </summary>
public static class SnapshotFormatter
{
    /// <summary>The RTSS on-screen text: one line a device; empty when there is none.</summary>
    public static string a(IReadOnlyList<BluetoothDeviceInfo> devices)
        => string.Join("\n", devices.Select(device => device.DisplayName + " " + FormatValue(device)));

    /// <summary>
    /// The AIDA64 sensor-values text, one &lt;sys&gt; entry for each of the first maxCount
    /// devices, numbered from 1.
    /// </summary>
    public static string FormatSensorValues(IReadOnlyList<BluetoothDeviceInfo> devices, int maxCount)
    {
        var builder = new StringBuilder();
        int index = 1;
        foreach (BluetoothDeviceInfo device in devices.Take(maxCount))
        {
            builder.Append("<sys><id>EBBATT").Append(index++).Append("</id><label>")
                .Append(SecurityElement.Escape(device.DisplayName)).Append("</label><value>")
                .Append(SecurityElement.Escape(FormatValue(device))).Append("</value></sys>");
        }
        return builder.ToString();
    }

    /// <summary>
    /// The AIDA64 import values of the first maxCount devices, indexed from 1: the device name and
    /// its battery level (0 when none is known).
    /// </summary>
    public static IReadOnlyList<LookupOptions> ToImportValues(IReadOnlyList<BluetoothDeviceInfo> devices, int maxCount)
        => devices.Take(maxCount)
            .Select((device, i) => new LookupOptions
            {
                Index = i + 1,
                StringValue = device.DisplayName + " " + FormatValue(device),
                NumericValue = device.Battery ?? 0,
            })
            .ToList();

    /// <summary>"85%" (with "+" while charging), else the device's status text.</summary>
    private static string FormatValue(BluetoothDeviceInfo device)
        => device.Battery is int battery
            ? battery + "%" + (device.IsCharging ? "+" : string.Empty)
            : device.Status;
}
