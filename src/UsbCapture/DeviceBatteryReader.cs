/*
 * Looks up a device's battery percentage through three fallbacks in order: the properties already
 * on the given DeviceInformation, the same properties fetched again by id, and a SetupAPI walk
 * over present devices under two enumerators that matches entries by id or hardware address. Each
 * raw value is turned into an int and kept only if it lies in 0..100, and the reading carries a
 * source text naming the path that found it. Address helpers reduce ids and properties to 12
 * lowercase hex digits so differently formatted addresses compare equal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using Windows.Devices.Enumeration;

namespace UsbCapture;

/// <summary>
/// Retrieves battery percentages from device properties and the SetupAPI infrastructure.
/// </summary>
internal static class DeviceBatteryReader
{
    internal const string BatteryLevelKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
    internal const string BatteryPercentKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 13";
    /// <summary>
    /// Keys asked for when FindBatteryAsync looks the device up again by id; the last two are the
    /// keys TryReadBatteryFromProperties checks, so the fresh lookup can carry a level.
    /// </summary>
    internal static IReadOnlyList<string> RequestedProperties { get; } = new[]
    {
        StringTable.GetRequestedPropertyKey1(),
        StringTable.GetRequestedPropertyKey2(),
        StringTable.GetPrimaryBatteryPropertyKey(),
        StringTable.GetSecondaryBatteryPropertyKey(),
    };

    /// <summary>
    /// A level in 0..100 plus text naming the path that found it; FindBatteryAsync returns null
    /// instead when no path succeeds.
    /// </summary>
    internal readonly struct BatteryReading
    {
        public BatteryReading(int level, string source)
        {
            Level = level;
            Source = source;
        }

        public int Level { get; }
        public string Source { get; }
    }

    /// <summary>
    /// Sequential GUID-then-uint layout, as SetupAPI expects for a property key; the instances
    /// below are passed by ref to SetupDiGetDevicePropertyW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevicePropertyKey
    {
        public Guid propertyGuid;
        public uint propertyId;
    }

    /// <summary>
    /// Both battery keys share one GUID and differ only in property id; the low-energy key is tried
    /// first for each matched device.
    /// </summary>
    private static readonly DevicePropertyKey BluetoothLowEnergyBatteryLevelPropertyKeyData = new DevicePropertyKey
    {
        propertyGuid = new Guid(StringTable.GetBatteryPropertyGuid()),
        propertyId = 2
    };
    private static readonly DevicePropertyKey BluetoothAudioBatteryLevelPropertyKeyData = new DevicePropertyKey
    {
        propertyGuid = new Guid(StringTable.GetBatteryPropertyGuid()),
        propertyId = 13
    };
    /// <summary>
    /// Both address keys are read as text by GetBluetoothAddressProperty and compared in
    /// MatchesDevice.
    /// </summary>
    private static readonly DevicePropertyKey DeviceAddressPropertyKeyData = new DevicePropertyKey
    {
        propertyGuid = new Guid(StringTable.GetDeviceAddressPropertyGuid()),
        propertyId = 8
    };
    private static readonly DevicePropertyKey BluetoothAddressPropertyKeyData = new DevicePropertyKey
    {
        propertyGuid = new Guid(StringTable.GetBluetoothAddressPropertyGuid()),
        propertyId = 12
    };
    /// <summary>
    /// Combined in SetupDiGetClassDevs to list only present devices across all setup classes.
    /// </summary>
    private const int DIGCF_PRESENT = 2;
    private const int DIGCF_ALLCLASSES = 4;

    /// <summary>
    /// Native device-info record; size must be set before enumeration, and because reserved is
    /// pointer-sized that size differs between 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        public int size;
        public Guid classGuid;
        public int devInst;
        public IntPtr reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(
        IntPtr classGuid,
        string enumerator,
        IntPtr hwndParent,
        int flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        ref DeviceInfoData deviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDevicePropertyW(
        IntPtr deviceInfoSet,
        ref DeviceInfoData deviceInfoData,
        ref DevicePropertyKey propertyKey,
        out uint propertyType,
        byte[] propertyBuffer,
        uint propertyBufferSize,
        out uint requiredSize,
        uint flags);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        IntPtr deviceInfoSet,
        ref DeviceInfoData deviceInfoData,
        StringBuilder deviceInstanceId,
        uint deviceInstanceIdSize,
        out uint requiredSize);

    /// <summary>
    /// Returns the first hit of three steps; deviceInformation may be null, which just makes the
    /// first step fail.
    /// </summary>
    internal static async Task<BatteryReading?> FindBatteryAsync(
        DeviceInformation? deviceInformation,
        string deviceId,
        string name,
        CancellationToken cancellationToken)
    {
        if (TryReadBatteryFromProperties(deviceInformation?.Properties, out var directLevel, out var directSource))
        {
            return new BatteryReading(directLevel, StringTable.GetDirectPropertySourcePrefix() + directSource);
        }

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                // Any exception from this lookup is swallowed so the SetupAPI step still runs.
                var enrichedInfo = await DeviceInformation.CreateFromIdAsync(deviceId, RequestedProperties);
                if (TryReadBatteryFromProperties(enrichedInfo?.Properties, out var enrichedLevel, out var enrichedSource))
                {
                    return new BatteryReading(enrichedLevel, StringTable.GetEnrichedPropertySourcePrefix() + enrichedSource);
                }
            }
            catch
            {
            }
        }

        // The token only prevents the task from starting; once running, the walk is not cancelled.
        // With a blank deviceId no rule in MatchesDevice can match, so the walk ends with null.
        return await Task.Run(() => TryReadBatteryViaSetupApi(deviceId, name), cancellationToken);
    }

    private static bool TryReadBatteryFromProperties(
        IReadOnlyDictionary<string, object>? properties,
        out int batteryLevel,
        out string matchedKey)
    {
        batteryLevel = -1;
        matchedKey = string.Empty;

        if (properties == null)
            return false;

        // The primary key wins; a primary value that is missing, unconvertible or outside 0..100
        // falls through to the secondary key.
        if (properties.TryGetValue(StringTable.GetPrimaryBatteryPropertyKey(), out var batteryValue) &&
            TryConvertBatteryLevel(batteryValue, out batteryLevel))
        {
            matchedKey = StringTable.GetPrimaryBatteryPropertyKey();
            return true;
        }

        if (properties.TryGetValue(StringTable.GetSecondaryBatteryPropertyKey(), out batteryValue) &&
            TryConvertBatteryLevel(batteryValue, out batteryLevel))
        {
            matchedKey = StringTable.GetSecondaryBatteryPropertyKey();
            return true;
        }

        return false;
    }

    private static BatteryReading? TryReadBatteryViaSetupApi(string deviceId, string name)
    {
        // Extracted once and reused for both enumerators; when null, MatchesDevice can only use
        // its exact-id rule.
        var deviceAddress = ExtractDeviceAddress(deviceId);

        // The first reading found is returned, so the second enumerator is searched only when the
        // first yields nothing.
        foreach (var enumerator in new[] { StringTable.GetPrimaryEnumerator(), StringTable.GetSecondaryEnumerator() })
        {
            var result = TryReadBatteryViaSetupApi(enumerator, deviceId, deviceAddress, name);
            if (result.HasValue)
            {
                return new BatteryReading(result.Value.Level, result.Value.Source);
            }
        }

        return null;
    }

    private static BatteryReading? TryReadBatteryViaSetupApi(
        string enumerator,
        string deviceId,
        string deviceAddress,
        string name)
    {
        // A zero or -1 handle means the list could not be built, and this enumerator counts as
        // having no match.
        var deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, enumerator, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
        if (deviceInfoSet == IntPtr.Zero || deviceInfoSet.ToInt64() == -1)
            return null;

        // The finally frees the list on every exit past this point, including the returns inside
        // the loop.
        try
        {
            var deviceInfoData = new DeviceInfoData
            {
                size = Marshal.SizeOf(typeof(DeviceInfoData))
            };

            var memberIndex = 0u;
            while (SetupDiEnumDeviceInfo(deviceInfoSet, memberIndex, ref deviceInfoData))
            {
                // Advanced before any continue, so a non-matching device still moves the index on;
                // the loop ends when SetupDiEnumDeviceInfo returns false after the last device.
                memberIndex++;
                // Each of these returns null on failure, so a device lacking one property can
                // still match through another rule.
                var instanceId = GetDeviceInstanceId(deviceInfoSet, ref deviceInfoData);
                var deviceAddressValue = GetBluetoothAddressProperty(deviceInfoSet, ref deviceInfoData, DeviceAddressPropertyKeyData);
                var bluetoothAddressValue = GetBluetoothAddressProperty(deviceInfoSet, ref deviceInfoData, BluetoothAddressPropertyKeyData);

                if (!MatchesDevice(deviceId, deviceAddress, name, instanceId, deviceAddressValue, bluetoothAddressValue))
                {
                    continue;
                }

                // A matched device with neither battery property does not end the search; the loop
                // moves on, and a later device matching by another rule can still supply the
                // level.
                if (TryReadInt32Property(deviceInfoSet, ref deviceInfoData, BluetoothLowEnergyBatteryLevelPropertyKeyData, out var level))
                {
                    return new BatteryReading(level, StringTable.GetSetupApiSourcePrefix() + enumerator + StringTable.GetLowEnergyBatterySourceSuffix());
                }

                if (TryReadInt32Property(deviceInfoSet, ref deviceInfoData, BluetoothAudioBatteryLevelPropertyKeyData, out level))
                {
                    return new BatteryReading(level, StringTable.GetSetupApiSourcePrefix() + enumerator + StringTable.GetAudioBatterySourceSuffix());
                }
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(deviceInfoSet);
        }

        return null;
    }

    /// <summary>
    /// Any one of three rules is enough: deviceId equal to the device-address text ignoring case,
    /// the extracted address found inside the hex-only form of the instance id, or the Bluetooth
    /// address property equal to it once normalised. name is not consulted. Example: address
    /// "aabbccddeeff" matches a property "AA:BB:CC:DD:EE:FF" because normalising drops the colons
    /// and lowercases.
    /// </summary>
    private static bool MatchesDevice(
        string deviceId,
        string deviceAddress,
        string name,
        string instanceId,
        string deviceAddressValue,
        string bluetoothAddressValue)
    {
        if (!string.IsNullOrWhiteSpace(deviceId) &&
            !string.IsNullOrWhiteSpace(deviceAddressValue) &&
            string.Equals(deviceId, deviceAddressValue, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A null or blank extracted address skips both address rules.
        if (!string.IsNullOrWhiteSpace(deviceAddress))
        {
            if (!string.IsNullOrWhiteSpace(instanceId) && NormalizeDeviceAddress(instanceId).Contains(deviceAddress, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(bluetoothAddressValue) && string.Equals(NormalizeDeviceAddress(bluetoothAddressValue), deviceAddress, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Reads into a 16-byte buffer; a failed call, including one needing more room, returns false,
    /// and the reported property type is not checked.
    /// </summary>
    private static bool TryReadInt32Property(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, DevicePropertyKey propertyKey, out int value)
    {
        value = -1;
        uint requiredSize;
        uint propertyType;
        DevicePropertyKey key = propertyKey;
        var buffer = new byte[16];

        if (!SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref key, out propertyType, buffer, (uint)buffer.Length, out requiredSize, 0))
            return false;

        // Four or more bytes are read as an Int32 from the start in machine byte order, fewer as
        // the first byte alone; a one-byte value 0x4B gives 75, which then passes the 0..100
        // check.
        object rawValue = requiredSize >= 4 ? BitConverter.ToInt32(buffer, 0) : buffer[0];
        return TryConvertBatteryLevel(rawValue, out value);
    }

    /// <summary>
    /// Decodes at most 512 bytes as UTF-16, cuts at the first null character and trims; returns
    /// null when the call fails, nothing was written, or the text is blank.
    /// </summary>
    private static string GetBluetoothAddressProperty(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData, DevicePropertyKey propertyKey)
    {
        uint propertyType;
        uint requiredSize;
        DevicePropertyKey key = propertyKey;
        var buffer = new byte[512];

        if (!SetupDiGetDevicePropertyW(deviceInfoSet, ref deviceInfoData, ref key, out propertyType, buffer, (uint)buffer.Length, out requiredSize, 0))
            return null;

        if (requiredSize == 0)
            return null;

        var value = Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(requiredSize, buffer.Length));
        var nullTerminatorIndex = value.IndexOf('\0');
        if (nullTerminatorIndex >= 0)
            value = value.Substring(0, nullTerminatorIndex);

        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns null when the call fails, so MatchesDevice skips its instance-id rule for that
    /// device.
    /// </summary>
    private static string GetDeviceInstanceId(IntPtr deviceInfoSet, ref DeviceInfoData deviceInfoData)
    {
        var instanceIdBuilder = new StringBuilder(512);
        uint requiredSize;

        if (!SetupDiGetDeviceInstanceIdW(deviceInfoSet, ref deviceInfoData, instanceIdBuilder, (uint)instanceIdBuilder.Capacity, out requiredSize))
            return null;

        return instanceIdBuilder.ToString();
    }

    /// <summary>
    /// Tries the text after the string-table marker, then the leftmost six-pair group, then the
    /// last 12 of all hex characters in the id. Example of the last rule: "ABC-0123456789AB" keeps
    /// "abc0123456789ab", 15 digits, and yields "0123456789ab"; fewer than 12 hex digits gives
    /// null.
    /// </summary>
    private static string ExtractDeviceAddress(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            return null;

        if (TryExtractDeviceAddressFromMarker(deviceId, StringTable.GetDeviceAddressMarker(), out var markerAddress))
            return markerAddress;

        if (TryExtractDeviceAddressFromSegments(deviceId, out var separatorAddress))
            return separatorAddress;

        var normalized = NormalizeDeviceAddress(deviceId);
        return normalized.Length >= 12 ? normalized[^12..] : null;
    }

    /// <summary>
    /// Only the first marker occurrence is used; up to 12 hex digits right after it are taken and a
    /// non-hex character stops the scan, so a shorter run fails, while a longer run is cut to its
    /// first 12.
    /// </summary>
    private static bool TryExtractDeviceAddressFromMarker(string deviceId, string marker, out string address)
    {
        address = string.Empty;

        var markerIndex = deviceId.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
            return false;

        var startIndex = markerIndex + marker.Length;
        var candidate = new StringBuilder(12);

        for (var i = startIndex; i < deviceId.Length && candidate.Length < 12; i++)
        {
            var c = deviceId[i];
            if (!IsHexDigit(c))
                break;

            candidate.Append(char.ToLowerInvariant(c));
        }

        if (candidate.Length != 12)
            return false;

        address = candidate.ToString();
        return true;
    }

    private static bool TryExtractDeviceAddressFromSegments(string deviceId, out string address)
    {
        address = string.Empty;

        // Every start index is tried in turn, so the leftmost valid group wins.
        for (var i = 0; i < deviceId.Length; i++)
        {
            if (TryParseDeviceAddress(deviceId, i, out var candidate))
            {
                address = candidate;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Needs six hex pairs joined by ':' or '-', which may be mixed; nothing after the sixth pair
    /// is checked. Example: "01-23:45-67:89-AB" from index 0 gives "0123456789ab", while "0123-..."
    /// fails at index 2.
    /// </summary>
    private static bool TryParseDeviceAddress(string deviceId, int startIndex, out string address)
    {
        address = string.Empty;

        var candidate = new StringBuilder(12);
        var index = startIndex;

        for (var part = 0; part < 6; part++)
        {
            if (index + 1 >= deviceId.Length || !IsHexDigit(deviceId[index]) || !IsHexDigit(deviceId[index + 1]))
                return false;

            candidate.Append(char.ToLowerInvariant(deviceId[index]));
            candidate.Append(char.ToLowerInvariant(deviceId[index + 1]));
            index += 2;

            if (part == 5)
                break;

            if (index >= deviceId.Length || (deviceId[index] != ':' && deviceId[index] != '-'))
                return false;

            index++;
        }

        address = candidate.ToString();
        return true;
    }

    /// <summary>
    /// Keeps only hex digits, lowercased, so "AA:BB-cc" becomes "aabbcc"; other letters are dropped
    /// as well. value must not be null.
    /// </summary>
    private static string NormalizeDeviceAddress(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (IsHexDigit(c))
                builder.Append(char.ToLowerInvariant(c));
        }

        return builder.ToString();
    }

    /// <summary>
    /// ASCII only; no other Unicode digit counts as hex here.
    /// </summary>
    private static bool IsHexDigit(char c)
    {
        return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
    }

    /// <summary>
    /// Integer types convert directly when they fit in int; anything else, including a uint, long
    /// or ulong beyond int range, goes to Convert.ToInt32, which may parse strings or round
    /// floating values, and any exception there gives false.
    /// </summary>
    private static bool TryConvertBatteryLevel(object raw, out int value)
    {
        value = -1;
        if (raw == null)
            return false;

        try
        {
            var converted = raw switch
            {
                byte n => (int)n,
                sbyte n => n,
                short n => n,
                ushort n => n,
                int n => n,
                uint n when n <= int.MaxValue => (int)n,
                long n when n is >= int.MinValue and <= int.MaxValue => (int)n,
                ulong n when n <= int.MaxValue => (int)n,
                _ => Convert.ToInt32(raw),
            };

            value = converted;
        }
        catch
        {
            return false;
        }

        // Accepts 0..100 inclusive; an out-of-range number such as 150 stays in value even though
        // false is returned.
        return value >= 0 && value <= 100;
    }
}
