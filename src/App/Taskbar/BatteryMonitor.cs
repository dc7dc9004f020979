using PowerBattery = Windows.Devices.Power.Battery;

namespace App.Taskbar;

/// <summary>
/// The computer's own battery (Windows aggregate battery), shown as the "Windows" device row:
/// snapshots on request and BatteryLevelChanged while started.
/// </summary>
public sealed class BatteryMonitor
{
    public sealed record WindowsBatterySnapshot(bool IsAvailable, int BatteryLevel, string ConnectionStatus, bool IsCharging);

    public static BatteryMonitor Instance { get; } = new();

    private PowerBattery? _battery;

    /// <summary>The new level (0-100, -1 unknown), raised on a background thread.</summary>
    public event Action<int>? BatteryLevelChanged;

    private BatteryMonitor()
    {
    }

    public WindowsBatterySnapshot CaptureSnapshot()
    {
        try
        {
            var report = PowerBattery.AggregateBattery.GetReport();
            return FromReport(report.Status, report.RemainingCapacityInMilliwattHours, report.FullChargeCapacityInMilliwattHours);
        }
        catch
        {
            return new WindowsBatterySnapshot(false, -1, "DISCONNECTED", false);
        }
    }

    /// <summary>Turns an aggregate battery report into a snapshot; no battery or no capacity is unavailable.</summary>
    internal static WindowsBatterySnapshot FromReport(Windows.System.Power.BatteryStatus status, int? remaining, int? full)
    {
        if (status == Windows.System.Power.BatteryStatus.NotPresent || remaining is null || full is null or <= 0)
        {
            return new WindowsBatterySnapshot(false, -1, "DISCONNECTED", false);
        }
        int level = (int)Math.Round(Math.Clamp(remaining.Value * 100.0 / full.Value, 0, 100));
        return new WindowsBatterySnapshot(true, level, "CONNECTED", status == Windows.System.Power.BatteryStatus.Charging);
    }

    public void Start()
    {
        if (_battery != null) return;
        try
        {
            _battery = PowerBattery.AggregateBattery;
            _battery.ReportUpdated += OnReportUpdated;
        }
        catch (Exception ex)
        {
            _battery = null;
            EasyBluetooth.Services.Logger.Warn("[WindowsBattery] watch unavailable: " + ex.Message);
        }
    }

    public void Stop()
    {
        if (_battery == null) return;
        _battery.ReportUpdated -= OnReportUpdated;
        _battery = null;
    }

    private void OnReportUpdated(PowerBattery sender, object args)
    {
        var snapshot = CaptureSnapshot();
        BatteryLevelChanged?.Invoke(snapshot.BatteryLevel);
    }
}
