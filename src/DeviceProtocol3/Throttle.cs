/*
 * Reads battery status over HID-style interfaces and registers a wired Logitech device with a
 * battery provider context. Throttle.TryExchange writes a sequenced command through each writable
 * StorageSpec. It then rotates reads across all readable specs until ReportValidator accepts a
 * reply, with every step drawing on the single deadline held in ThrottleState.
 * LogitechBatteryDevice first registers a candidate through RegisterBasicDevice; RegisterDevice
 * then stores the confirmed id, which PublishBattery needs before it publishes anything.
 * LogitechDevices holds the id constants and the checks that filter report ids and lengths, pick
 * one output and one input endpoint, and validate reply headers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BatteryProtocol;
using EasyBluetooth.Models;
using EasyBluetooth.Services.Providers;
using App.Devices;
using Core;
using Localization;

namespace DeviceProtocol3;

/// <summary>
/// Read takes a wait in milliseconds and returns a report, and Write takes a command and a timeout.
/// TryExchange treats a spec as a writer only when Write is non-null and as a reader only when Read
/// is non-null. PrependId goes to both command building and reply parsing.
/// </summary>
internal sealed record StorageSpec(string Path, bool PrependId, Func<int, byte[]> Read, Action<byte[], int> Write);

internal static class Throttle
{
    /// <summary>
    /// Treats clock() as elapsed milliseconds and clamps at zero, so with TimeoutMs 500 and a clock
    /// of 620 it returns 0, not -120.
    /// </summary>
    private static int GetRemainingMs(ref ThrottleState state)
    {
        return Math.Max(0, state.TimeoutMs - (int)state.clock());
    }

    /// <summary>
    /// Sends the ASTRO A50 battery command on each writable interface in turn and reads every
    /// readable one until a reply with that command's sequence parses, or until the clock reaches
    /// timeoutMs. The paths that wrote and answered are handed back.
    /// </summary>
    internal static bool TryExchange(IReadOnlyList<StorageSpec> specs, Func<long> clock, Func<byte> nextSequence, Action checkCancel,
        System.Threading.CancellationToken cancellationToken, Action<string> log, out string? outputPath, out string? inputPath,
        out int level, out bool charging, int timeoutMs)
    {
        // One state holds the budget for the whole call, so all writers and readers share
        // timeoutMs instead of each getting a fresh one.
        var state = new ThrottleState { TimeoutMs = timeoutMs, clock = clock };
        outputPath = inputPath = null;
        level = -1;
        charging = false;
        foreach (StorageSpec writer in specs.Where(spec => spec.Write != null))
        {
            checkCancel();
            // Once the shared budget is spent, the remaining writers are skipped.
            if (GetRemainingMs(ref state) <= 0)
            {
                break;
            }
            // Each writer gets a new sequence, which TryParseResponse receives, so only replies
            // carrying this command's sequence can succeed.
            byte sequence = nextSequence();
            try
            {
                writer.Write(ReportValidator.BuildCommand(sequence, writer.PrependId), GetRemainingMs(ref state));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log($"write {writer.Path}: {ex.Message}");
                continue;
            }
            // Each pass gives every reader at most 50 ms, so no interface holds up the others.
            while (GetRemainingMs(ref state) > 0)
            {
                foreach (StorageSpec reader in specs.Where(spec => spec.Read != null))
                {
                    checkCancel();
                    cancellationToken.ThrowIfCancellationRequested();
                    // With 30 ms left the wait is 30; with 400 ms left it is 50.
                    int wait = Math.Min(50, GetRemainingMs(ref state));
                    if (wait <= 0)
                    {
                        // This break leaves only the foreach; the enclosing while then sees no
                        // time left and exits too.
                        break;
                    }
                    byte[] reply;
                    try
                    {
                        reply = reader.Read(wait);
                    }
                    catch (TimeoutException)
                    {
                        continue;
                    }
                    if (ReportValidator.TryParseResponse(reply, sequence, reader.PrependId, out level, out charging, out _))
                    {
                        outputPath = writer.Path;
                        inputPath = reader.Path;
                        return true;
                    }
                }
            }
        }
        // Failed TryParseResponse calls above still assign level and charging through out, so they
        // are reset here.
        level = -1;
        charging = false;
        return false;
    }

    /// <summary>
    /// Passed by ref so GetRemainingMs reads the caller's instance without a copy; LayoutKind.Auto
    /// lets the runtime order the fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ThrottleState
    {
        public int TimeoutMs;

        public Func<long> clock;
    }
}

/// <summary>
/// DeviceId stays null until RegisterDevice runs, and until then PublishBattery does nothing.
/// </summary>
internal sealed class LogitechBatteryDevice
{
    public LogitechBatteryDevice(string physicalKey)
    {
        PhysicalKey = physicalKey;
    }

    public string PhysicalKey { get; }

    public string DeviceId { get; private set; }

    public int? LastRound { get; private set; }

    /// <summary>
    /// Registers a likely candidate before confirmation; the candidate id is a fixed prefix plus
    /// PhysicalKey, so key abc gives logitech:gpw5-ultra:abc.
    /// </summary>
    public void RegisterBasicDevice(IBatteryProviderContext context, string pluginId)
    {
        context.RegisterDevice(new DeviceRegistration
        {
            PluginId = pluginId,
            Source = DeviceSource.Logitech,
            PhysicalKey = PhysicalKey,
            VendorId = LogitechDevices.LogitechVendorId,
            ProductId = LogitechDevices.LogitechProductId,
            RouteKey = LogitechDevices.DeviceKey,
            RoleKey = "active",
            MatchType = MatchKind.Likely,
            ShowUnknownReceiver = true,
            CandidateDisplayName = LogitechDevices.DisplayName,
            CandidateDeviceId = "logitech:gpw5-ultra:" + PhysicalKey
        });
    }

    /// <summary>
    /// Sets DeviceId before applying the registry update and upserting the reading. With
    /// linkedCable, the association holds this key and the cable; without it, the association is
    /// empty.
    /// </summary>
    public void RegisterDevice(IBatteryProviderContext context, string pluginId, string deviceId, BatteryReading2 device, string? linkedCable = null)
    {
        DeviceId = deviceId;
        context.ApplyRegistry(new BatteryUpdate
        {
            PluginId = pluginId,
            Source = DeviceSource.Logitech,
            PhysicalKey = PhysicalKey,
            VendorId = LogitechDevices.LogitechVendorId,
            ProductId = LogitechDevices.LogitechProductId,
            RouteKey = LogitechDevices.DeviceKey,
            RoleKey = "active",
            ModelKey = LogitechDevices.DeviceKey,
            DisplayName = LogitechDevices.DisplayName,
            ConfirmedDeviceId = deviceId,
            AssociationMembers = linkedCable == null
                ? Array.Empty<string>()
                : new[] { PhysicalKey, linkedCable }
        });
        context.UpsertDevice(
            "Logitech GPW5 Ultra",
            deviceId,
            (int)device.BatteryPercentage,
            device.Status switch
            {
                BatteryState.Charging => "可充电",
                BatteryState.Full => "仅显示",
                BatteryState.Discharging => "不可充电",
                _ => "充电状态未知"
            },
            DeviceSource.Logitech,
            false,
            false,
            false,
            device.Status == BatteryState.Charging,
            false,
            null);
    }

    public void PublishBattery(IBatteryProviderContext context)
    {
        // Copied to a local so the null check and the publish call use the same value.
        string deviceId = DeviceId;
        if (deviceId != null)
        {
            BatteryStatusPublisher.PublishBatteryUpdateFlagged(context, "Logitech GPW5 Ultra", deviceId, DeviceSource.Logitech, StringTable.Qz());
        }
    }

    public void SetLastRound(int round)
    {
        LastRound = round;
    }
}

internal sealed record HidDeviceEndpoint(string Path, bool OutputShort, bool InputShort, bool InputLong);

internal sealed record HidUsage(int? UsagePage, int? Usage);

internal sealed record HidDevicePair(HidDeviceEndpoint Output, HidDeviceEndpoint Input)
{
    /// <summary>
    /// Joins both paths with the two InputShort flags only; pairs differing just in OutputShort or
    /// InputLong give the same signature.
    /// </summary>
    public string Signature => $"{Output.Path}|{Input.Path}|{Output.InputShort}|{Input.InputShort}";
}

internal static class LogitechDevices
{
    public const ushort LogitechVendorId = 1133;

    public const ushort LogitechProductId = 50511;

    public const string DeviceKey = "logitech-gpw5-ultra";

    public const string DisplayName = "Logitech GPW5 Ultra";

    public const string SuperstrikeName = "PRO X3 SUPERSTRIKE";

    public static bool IsLogitechDevice(int vendorId, int productId)
    {
        return vendorId == LogitechVendorId && productId == LogitechProductId;
    }

    /// <summary>
    /// productName must be non-null because Trim is called on it; the comparison ignores case after
    /// trimming.
    /// </summary>
    public static bool IsMatchingProduct(ushort productId, string productName, bool isWired)
    {
        return productId == LogitechProductId && isWired && string.Equals(productName.Trim(), SuperstrikeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only HID++ reports pass: id 16 with length 7, or id 17 with length 20 when shortOnly is
    /// false. Id 17 with length 20 passes with shortOnly false and fails with it true.
    /// </summary>
    public static bool IsSupportedReport(bool isHidPlusPlus, int reportId, int length, bool shortOnly)
    {
        if (isHidPlusPlus)
        {
            if (!shortOnly)
            {
                if (reportId != 16 || length != 7)
                {
                    if (reportId == 17)
                    {
                        return length == 20;
                    }
                    return false;
                }
                return true;
            }
            if (reportId == 16)
            {
                return length == 7;
            }
            return false;
        }
        return false;
    }

    public static HidDevicePair? SelectDevicePair(IEnumerable<HidDeviceEndpoint> endpoints, IEnumerable<HidUsage>? failures = null)
    {
        // Any failure entry other than usage page 12, usage 1 rejects the selection; a null or
        // empty list passes.
        if (failures != null && failures.Any((HidUsage u) => u.UsagePage != 12 || u.Usage != 1))
        {
            return null;
        }
        // Paths differing only in case collapse to their first entry, so one interface is not
        // counted twice.
        HidDeviceEndpoint[] unique = (from g in endpoints.GroupBy((HidDeviceEndpoint e) => e.Path, StringComparer.OrdinalIgnoreCase)
            select g.First()).ToArray();
        HidDeviceEndpoint[] outputs = unique.Where((HidDeviceEndpoint e) => e.OutputShort).ToArray();
        HidDeviceEndpoint[] inputs = unique.Where((HidDeviceEndpoint e) => e.InputLong).ToArray();
        // Exactly one short-output endpoint and one long-input endpoint are required, and they may
        // be the same endpoint; zero or several of either give null.
        if (outputs.Length != 1 || inputs.Length != 1)
        {
            return null;
        }
        return new HidDevicePair(outputs[0], inputs[0]);
    }

    public static bool IsValidResponse(byte[] report, byte deviceIndex, byte featureIndex, byte softwareId)
    {
        if ((report.Length == 7 && report[0] == 16) || (report.Length == 20 && report[0] == 17))
        {
            // Byte 3 must equal 16 ORed with softwareId, so softwareId 1 requires 17.
            if (report[1] == deviceIndex && report[2] == featureIndex && report[3] == (16 | softwareId))
            {
                // Byte 4 is accepted only up to 100.
                return report[4] <= 100;
            }
            return false;
        }
        return false;
    }
}
