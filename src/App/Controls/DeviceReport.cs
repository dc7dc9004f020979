/*
 * Turns Bluetooth device lists into text: per-device description strings, one joined line,
 * numbered LookupOptions, and an escaped key/label/value summary with five entries per device.
 * Every entry point drops null devices and devices with a blank Name. GetTopDevices and
 * BuildDeviceSummary clamp their count to 1–10. DescribeDevice builds each line from the display
 * name, battery, optional AirPods parts and the charging/sleeping flags. BuildDeviceSummary writes
 * each entry through AppendEntry, which escapes all three parts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Localization;
using BluetoothDevice = Core.BluetoothDeviceInfo;

namespace App.Controls;

public static class DeviceReport
{
    /// <summary>
    /// Equal to the upper clamp bound and to the default maxDevices value of 10.
    /// </summary>
    public const int DefaultMaxDevices = 10;

    /// <summary>
    /// A null sequence gives an empty list. The filter runs before DescribeDevice because that
    /// method throws on a null device. The second Where drops any description that comes out blank.
    /// </summary>
    public static IReadOnlyList<string> GetNamedDeviceNames(IEnumerable<BluetoothDevice> devices)
    {
        if (devices == null)
        {
            return System.Array.Empty<string>();
        }

        return devices
            .Where((BluetoothDevice device) => device != null && !string.IsNullOrWhiteSpace(device.Name))
            .Select(DescribeDevice)
            .Where((string description) => !string.IsNullOrWhiteSpace(description))
            .ToList();
    }

    public static string JoinDeviceNames(IEnumerable<BluetoothDevice> devices)
    {
        IReadOnlyList<string> list = GetNamedDeviceNames(devices);
        // With no named devices the result is empty instead of a bare separator.
        if (list.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(StringTable.PS(), list);
    }

    public static IReadOnlyList<LookupOptions> GetTopDevices(IEnumerable<BluetoothDevice> devices, int maxDevices = 10)
    {
        if (devices == null)
        {
            return System.Array.Empty<LookupOptions>();
        }

        // Example: maxDevices 0 becomes 1, 25 becomes 10, and 3 stays 3.
        int count = System.Math.Clamp(maxDevices, 1, 10);
        // Index is 1-based and counts only devices kept after filtering and Take, so the third
        // kept device gets 3. NumericValue is copied from Aida64NumericBattery unchanged.
        return devices
            .Where((BluetoothDevice device) => device != null && !string.IsNullOrWhiteSpace(device.Name))
            .Take(count)
            .Select((BluetoothDevice device, int index) => new LookupOptions
            {
                Index = index + 1,
                StringValue = DescribeDevice(device),
                NumericValue = device.Aida64NumericBattery
            })
            .ToList();
    }

    public static string BuildDeviceSummary(IEnumerable<BluetoothDevice> devices, int maxDevices = 10)
    {
        if (devices == null)
        {
            return string.Empty;
        }

        int count = System.Math.Clamp(maxDevices, 1, 10);
        StringBuilder stringBuilder = new StringBuilder();
        // Counts kept devices from 1 and appears in both the key and the label of every entry.
        int position = 1;
        foreach (BluetoothDevice item in devices
                     .Where((BluetoothDevice device) => device != null && !string.IsNullOrWhiteSpace(device.Name))
                     .Take(count))
        {
            string prefix = $"{StringTable.Ps()}{position}";
            // Falls back to Name when DisplayName is blank; Name is known to be non-blank from the
            // filter.
            AppendEntry(stringBuilder, prefix + StringTable.PT(), $"{StringTable.MN()}{position}{StringTable.Pt()}", string.IsNullOrWhiteSpace(item.DisplayName) ? item.Name : item.DisplayName);
            AppendEntry(stringBuilder, prefix + StringTable.PU(), $"{StringTable.MN()}{position}{StringTable.Pu()}", FormatBatteryValue(item));
            AppendEntry(stringBuilder, prefix + StringTable.PV(), $"{StringTable.MN()}{position}{StringTable.Pv()}", FormatStatus(item));
            AppendEntry(stringBuilder, prefix + StringTable.PW(), $"{StringTable.MN()}{position}{StringTable.Pw()}", item.IsCharging ? StringTable.Px() : StringTable.PX());
            AppendEntry(stringBuilder, prefix + StringTable.PY(), $"{StringTable.MN()}{position}{StringTable.Py()}", item.IsSleeping ? StringTable.Px() : StringTable.PX());
            position++;
        }

        return stringBuilder.ToString();
    }

    public static string DescribeDevice(BluetoothDevice device)
    {
        System.ArgumentNullException.ThrowIfNull(device, StringTable.PZ());
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(string.IsNullOrWhiteSpace(device.DisplayName) ? device.Name : device.DisplayName);
        stringBuilder.Append(StringTable.Pz());
        stringBuilder.Append(FormatBattery(device.Battery, device.IsBatteryUnsupported));
        string airPodsText = FormatAirPodsBatteries(device);
        // The AirPods and flag sections are appended with a leading space only when non-empty, so
        // the line has no trailing spaces.
        if (!string.IsNullOrEmpty(airPodsText))
        {
            stringBuilder.Append(' ');
            stringBuilder.Append(airPodsText);
        }

        string flagsText = FormatStatusFlags(device);
        if (!string.IsNullOrEmpty(flagsText))
        {
            stringBuilder.Append(' ');
            stringBuilder.Append(flagsText);
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Example: 120 gives 100, -5 gives 0, and null or unsupported gives the fixed pA text.
    /// </summary>
    public static string FormatBattery(int? battery, bool isUnsupported)
    {
        if (!battery.HasValue || isUnsupported)
        {
            return StringTable.pA();
        }

        return $"{System.Math.Clamp(battery.Value, 0, 100)}{StringTable.pa()}";
    }

    private static string FormatAirPodsBatteries(BluetoothDevice device)
    {
        // Room for left, right and case; parts with no reading are skipped.
        List<string> list = new List<string>(3);
        AddBatteryPart(list, StringTable.pB(), device.AirPodsLeftBattery);
        AddBatteryPart(list, StringTable.pb(), device.AirPodsRightBattery);
        AddBatteryPart(list, StringTable.pC(), device.AirPodsCaseBattery);
        // With no readings the result is empty, so DescribeDevice leaves the section out.
        if (list.Count != 0)
        {
            return StringTable.Oe() + string.Join(StringTable.StringAt610(), list) + StringTable.pc();
        }

        return string.Empty;
    }

    private static void AddBatteryPart(ICollection<string> parts, string label, int? battery)
    {
        if (battery.HasValue)
        {
            parts.Add($"{label}{System.Math.Clamp(battery.Value, 0, 100)}");
        }
    }

    private static string FormatStatusFlags(BluetoothDevice device)
    {
        // Room for the two flags; with neither set the result is empty.
        List<string> list = new List<string>(2);
        if (device.IsCharging)
        {
            list.Add(StringTable.pD());
        }

        if (device.IsSleeping)
        {
            list.Add(StringTable.pd());
        }

        if (list.Count != 0)
        {
            return StringTable.Oe() + string.Join(StringTable.hv(), list) + StringTable.pc();
        }

        return string.Empty;
    }

    /// <summary>
    /// Key, label and value are each escaped and placed between fixed pieces of text, so the
    /// summary is five such entries per device.
    /// </summary>
    private static void AppendEntry(StringBuilder builder, string key, string label, string value)
    {
        builder.Append(StringTable.pE()).Append(Escape(key)).Append(StringTable.pe())
            .Append(Escape(label)).Append(StringTable.pF())
            .Append(Escape(value)).Append(StringTable.pf());
    }

    private static string FormatBatteryValue(BluetoothDevice device)
    {
        // Unlike FormatBattery, the missing-value case returns the same PX text used for a false
        // flag in the summary.
        if (!device.Battery.HasValue || device.IsBatteryUnsupported)
        {
            return StringTable.PX();
        }

        return System.Math.Clamp(device.Battery.Value, 0, 100).ToString();
    }

    private static string FormatStatus(BluetoothDevice device)
    {
        // The combined case is checked first; placed later, a device that is both charging and
        // sleeping would get only the charging text.
        if (device.IsCharging && device.IsSleeping)
        {
            return StringTable.pG();
        }

        if (device.IsCharging)
        {
            return StringTable.pg();
        }

        if (device.IsSleeping)
        {
            return StringTable.pH();
        }

        // Neither flag set; this is the same StringAt610 text that joins the AirPods parts.
        return StringTable.StringAt610();
    }

    private static string Escape(string value)
    {
        // The three ordinal replacements run in order, each on the previous result. value must be
        // non-null because Replace is called on it directly.
        return value.Replace(StringTable.ph(), StringTable.pI(), System.StringComparison.Ordinal).Replace(StringTable.pi(), StringTable.pJ(), System.StringComparison.Ordinal).Replace(StringTable.pj(), StringTable.pK(), System.StringComparison.Ordinal);
    }
}
