/*
 * Matches one vendor/product pair, maps an interface tag in a device path to an endpoint, builds
 * labels for that slot, and validates battery input reports. The slot numbers TryParseEndpoint
 * yields (1 to 4) are the range the Format methods' guard accepts. VerificationTracker separately
 * lets one ready report through per verification, after a minimum wait.
 */
using System.Globalization;

namespace DeviceProtocol;

internal static class SteamControllerProtocol
{
    public const int VendorId = 10462;
    public const ushort ProductId = 4868;
    public const string DeviceName = "Steam Controller 2026";
    public const int MinReportLength = 15;
    public const int DefaultTimeoutMs = 1000;
    public const int MinSlotNumber = 2;
    public const byte ReportId = 67;
    public const byte ModeOne = 1;
    public const byte ModeTwo = 2;
    public const int MinInterfaceNumber = 2;
    public const int MaxSlotNumber = 5;

    public static bool IsExpectedDevice(int vendorId, int productId)
    {
        return vendorId == VendorId && productId == ProductId;
    }

    public static bool TryParseEndpoint(string? devicePath, out InterfaceEndpoint target)
    {
        target = default;
        if (string.IsNullOrWhiteSpace(devicePath))
        {
            return false;
        }

        var searchStart = 0;
        while (true)
        {
            // Every case-insensitive "mi_" hit is tried in turn; a rejected hit resumes the search
            // just past it, so a later valid tag can still match.
            var hitIndex = devicePath.IndexOf("mi_", searchStart, StringComparison.OrdinalIgnoreCase);
            if (hitIndex < 0)
            {
                return false;
            }

            var suffix = hitIndex + 3;
            // Fewer than two characters follow, so no further "mi_" fits and the next search
            // returns false.
            if (suffix + 2 > devicePath.Length)
            {
                searchStart = hitIndex + 3;
                continue;
            }

            // The two digits must end the path or precede #, &, / or a backslash, so mi_023 is
            // skipped; digits parse as hex, so mi_0a is 10 and fails the 2 to 5 range.
            var beforeSeparator = suffix + 2 == devicePath.Length || ContainsPathToken(devicePath[suffix + 2]);
            if (beforeSeparator && int.TryParse(devicePath.AsSpan(suffix, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rawInterface) && rawInterface is >= 2 and <= 5)
            {
                // Interfaces 2 to 5 become slots 1 to 4; e.g. mi_03 gives slot 2 and input
                // endpoint 0x84.
                var slotNumber = rawInterface - 2 + 1;
                // The largest value, 0x86 for interface 5, fits a byte, so the checked cast cannot
                // throw.
                var endpointInputAddress = checked((byte)(0x81 + rawInterface));
                target = new InterfaceEndpoint(rawInterface, slotNumber, endpointInputAddress);
                return true;
            }

            searchStart = hitIndex + 3;
        }
    }

    private static bool ContainsPathToken(char value) => value is '#' or '&' or '/' or '\\';

    public static string FormatSlotLabel(int telemetryInterfaceNumber)
    {
        EnsureTelemetryInterface(telemetryInterfaceNumber);
        return $"vid_{telemetryInterfaceNumber}";
    }

    public static string FormatInterfaceLabel(int telemetryInterfaceNumber)
    {
        EnsureTelemetryInterface(telemetryInterfaceNumber);
        return $"{DeviceName}pid_{telemetryInterfaceNumber}";
    }

    public static string FormatNamedSlot(string devicePath, int telemetryInterfaceNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(devicePath);
        EnsureTelemetryInterface(telemetryInterfaceNumber);
        return $"{devicePath}&mi_{telemetryInterfaceNumber}";
    }

    private static void EnsureTelemetryInterface(int telemetryInterfaceNumber)
    {
        // Accepts 1 to 4, the slots produced by TryParseEndpoint; anything else throws
        // ArgumentOutOfRangeException.
        if (telemetryInterfaceNumber is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(telemetryInterfaceNumber));
        }
    }

    /// <summary>
    /// Stops at the first failed check with a message; on success error stays empty, and only bytes
    /// 0 to 2 are read though 15 are required.
    /// </summary>
    public static bool TryParseBatteryReport(ReadOnlySpan<byte> rawData, int rawDataLength, out BatteryStatus2 batteryReading, out string error)
    {
        batteryReading = default;
        error = string.Empty;

        // Both the stated length and the span must reach 15; the message shows the smaller.
        if (rawDataLength < MinReportLength || rawData.Length < MinReportLength)
        {
            error = $"battery input report too short: {Math.Min(rawDataLength, rawData.Length)} bytes, minimum {MinReportLength}";
            return false;
        }

        if (rawData[0] != ReportId)
        {
            error = $"battery input report ID 0x{rawData[0]:X2} is not 0x{ReportId:X2}";
            return false;
        }

        var chargeState = rawData[1];
        if (chargeState is not (ModeOne or ModeTwo))
        {
            error = $"battery state byte 0x{chargeState:X2} is not 0x{ModeOne:X2} or 0x{ModeTwo:X2}";
            return false;
        }

        var batteryPercent = rawData[2];
        if (batteryPercent > 100)
        {
            error = $"battery percentage exceeds maximum: {batteryPercent}";
            return false;
        }

        // State 2 means charging, state 1 not; the raw state byte is kept as well.
        batteryReading = new BatteryStatus2(batteryPercent, chargeState == ModeTwo, chargeState);
        return true;
    }
}

internal readonly record struct InterfaceEndpoint(int InterfaceNumber, int SlotNumber, byte InputEndpointAddress);

internal readonly record struct BatteryStatus2(int Percent, bool IsCharging, byte State);

/// <summary>
/// Pairs a verification timestamp with a once-only flag, writing both under syncRoot.
/// </summary>
internal sealed class VerificationTracker
{
    private readonly object syncRoot = new();
    private DateTimeOffset? verifiedSince;
    private bool readyLogged;

    public bool IsVerified { get; private set; }
    public bool UiReported { get; private set; }

    public void MarkVerified(DateTimeOffset timestamp)
    {
        lock (syncRoot)
        {
            IsVerified = true;
            UiReported = true;
            verifiedSince = timestamp;
            // Clearing readyLogged re-arms TryTakeReportSlot, so each verification allows one more
            // slot.
            readyLogged = false;
        }
    }

    public bool TryTakeReportSlot(TimeSpan minimumVerifiedDuration, DateTimeOffset now)
    {
        lock (syncRoot)
        {
            // E.g. verified at 10:00:00 with a 5 s minimum: a call at 10:00:03 fails, one at
            // 10:00:06 succeeds, and later calls fail until MarkVerified runs again.
            if (!IsVerified || verifiedSince is null || readyLogged || now - verifiedSince.Value < minimumVerifiedDuration)
            {
                return false;
            }

            readyLogged = true;
            return true;
        }
    }
}
