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

    /// <summary>The AIDA64 import slot's number: the battery level, 0 when none is known.</summary>
    public int Aida64NumericBattery => Battery ?? 0;
}

/// <summary>
/// Turns the exported devices into the RTSS on-screen text.
/// </summary>
public static class SnapshotFormatter
{
    /// <summary>The RTSS on-screen text: one line a device; empty when there is none.</summary>
    public static string FormatOnScreenText(IReadOnlyList<BluetoothDeviceInfo> devices)
        => string.Join("\n", devices.Select(device => device.DisplayName + " " + FormatValue(device)));

    /// <summary>"85%" (with "+" while charging), else the device's status text.</summary>
    private static string FormatValue(BluetoothDeviceInfo device)
        => device.Battery is int battery
            ? battery + "%" + (device.IsCharging ? "+" : string.Empty)
            : device.Status;
}
