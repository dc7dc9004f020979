/*
 * Identifies supported keyboards by USB vendor and product ID, finds the vendor-defined HID report
 * that carries their protocol, and reads a battery status over it. LookupReportKind picks a
 * ReportKind from the USB IDs, and EnumerateMatchingItems uses that kind to choose report length
 * and feature versus output reports. ReadBatteryState then opens the device, reads a 48-bit id,
 * maps it to a PowerModel through LookupDeviceInfo, and sends a battery request. Basic kinds talk
 * through ReportProber and FrameCodec; the others go through GetData with ReportBuilder frames.
 * Every wait is measured against one absolute deadline on the ITimeSource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using App.Codecs;
using Core;
using Devices;
using EasyBluetooth.Services;
using HidSharp.Reports;
using Localization;
using ReportBuilder = App.Codecs.ReportBuilder;

namespace Protocol;

internal static class ProbeDevices
{
    internal const string X98EightKTouch = "EWEADN X98 (8K) Touch";
    internal const string X98OneKTouch = "EWEADN X98 (1K) Touch";
    internal const string Es98 = "EWEADN ES98";
    internal const string Alpha87 = "EXX Alpha 87";
    internal const string X75V2 = "EWEADN X75 V2";
    internal const string M80Muse = "EWEADN MUSE M80";
    internal const string T87 = "EWEADN T87";
    internal const string M75 = "EWEADN M75";

    /// <summary>
    /// Maps a vendor/product pair to a protocol variant; any pair not listed gives null. Several
    /// product IDs under one vendor share ReportKind.Basic.
    /// </summary>
    internal static ReportKind? LookupReportKind(int vendorId, int productId) => (vendorId, productId) switch
    {
        (0x372E, 0x106C) => ReportKind.BasicAlt,
        (0x372E, 0x10B0 or 0x10B7 or 0x10D5 or 0x10EB) => ReportKind.Basic,
        (0x258A, 0x010C) => ReportKind.Wireless,
        (0x258A, 0x01B9) => ReportKind.WirelessAlt,
        (0x258A, 0x0233) => ReportKind.ExtendedAlt,
        (0x258A, 0x02D7 or 0x02D8) => ReportKind.Basic,
        (0x391D, 0x200B) => ReportKind.Basic,
        (0x3554, 0xFA09) => ReportKind.Extended,
        _ => null,
    };

    /// <summary>
    /// Matches on the id read from the device as well as the USB IDs, so one pair can map to
    /// several models: 0x010C and 0xFA09 each have four ids. Different arms can produce the same
    /// string pair. When no arm matches, the result is null, and ReadBatteryState reports that as
    /// an unknown model.
    /// </summary>
    internal static BatteryProtocol2.PowerModel? LookupDeviceInfo(int vendorId, int productId, ulong id) => (vendorId, productId, id) switch
    {
        (0x372E, 0x106C or 0x10B0, 21990232555523UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6107(), StringTable.GetString6108()),
        (0x372E, 0x106C or 0x10B7 or 0x10D5, 21990232555524UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6109(), StringTable.GetString6110()),
        (0x372E, 0x10EB, 24189255811075UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6111(), StringTable.GetString6112()),
        (0x258A, 0x02D8, 24189255811075UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6111(), StringTable.GetString6112()),
        (0x258A, 0x01B9 or 0x0233, 10995116277816UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6113(), StringTable.GetString6114()),
        (0x258A, 0x02D7, 23089744183308UL)
        or (0x391D, 0x200B, 23089744183308UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6107(), StringTable.GetString6108()),
        (0x258A, 0x010C, 3298534883526UL)
        or (0x3554, 0xFA09, 3298534883526UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6119(), StringTable.GetString6120()),
        (0x258A, 0x010C, 3298534883820UL)
        or (0x3554, 0xFA09, 3298534883820UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6121(), StringTable.GetString6122()),
        (0x258A, 0x010C, 3298534884317UL)
        or (0x3554, 0xFA09, 3298534884317UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6117(), StringTable.GetString6118()),
        (0x258A, 0x010C, 3298534884328UL)
        or (0x3554, 0xFA09, 3298534884328UL) => new BatteryProtocol2.PowerModel(StringTable.GetString6115(), StringTable.GetString6116()),
        _ => null,
    };

    internal static IEnumerable<DeviceRecord2> EnumerateMatchingItems(ReportDescriptor descriptor, ReportKind kind)
    {
        // Wireless kinds exchange feature reports; all other kinds use output reports answered on
        // input reports.
        var isFeature = IsWireless(kind);
        // Basic uses 64 bytes, Wireless and WirelessAlt use 520, and BasicAlt, Extended and
        // ExtendedAlt use 20.
        var reportLength = kind == ReportKind.Basic ? 64 : (isFeature ? 520 : 20);

        foreach (var deviceItem in descriptor.DeviceItems)
        {
            // A usage's upper 16 bits are its usage page, and pages from 0xFF00 up are
            // vendor-defined. Collections without such a usage are skipped.
            if (!deviceItem.Usages.GetAllValues().Any(usage => usage >> 16 >= 0xFF00))
            {
                continue;
            }

            IEnumerable<Report> reports = isFeature ? deviceItem.FeatureReports : deviceItem.OutputReports;
            foreach (var report in reports)
            {
                if (report.Length != reportLength)
                {
                    continue;
                }

                // Because && binds tighter than ||, feature kinds only need the collection to have
                // some input report. Output kinds need an input report with the same ID and the
                // same length.
                if (!deviceItem.InputReports.Any(r => isFeature || r.ReportID == report.ReportID && r.Length == reportLength))
                {
                    continue;
                }

                // Yields one record per matching report, so a single collection can produce
                // several candidates.
                yield return new DeviceRecord2(isFeature ? DeviceKind.Feature : DeviceKind.Output, report.ReportID, reportLength);
            }
        }
    }

    internal static BatteryProtocol2.BatteryStatus2 ReadBatteryState(PhysicalDevice device, ReportKind kind, byte reportId, ITimeSource timeSource, long timeoutMilliseconds, CancellationToken cancellationToken)
    {
        // Checks both the token and PauseGate before the device is touched.
        ThrowIfCancellationRequested(cancellationToken);

        // timeoutMilliseconds is an absolute deadline on timeSource, not a duration. Once it has
        // passed, the method returns default without opening the device.
        if (timeSource.Milliseconds >= timeoutMilliseconds)
        {
            return default;
        }

        device.Open();
        var prober = new ReportProber(timeSource);
        // Passed by ref to every prober call, so the count accumulates across the id read, the
        // battery request and the BasicAlt re-read.
        var attempts = 0;
        var isAlt = kind == ReportKind.BasicAlt;
        var isBasic = kind is ReportKind.Basic or ReportKind.BasicAlt;
        var useLongForm = IsWireless(kind);

        ulong id;
        if (isBasic)
        {
            id = prober.ReadValue(device, reportId, isAlt, timeoutMilliseconds, cancellationToken, ref attempts, true);
        }
        else
        {
            // Wireless kinds send a poll report as a feature report; Extended kinds send a status
            // report as an output report.
            var request = useLongForm ? ReportBuilder.BuildPollReport(reportId) : ReportBuilder.BuildStatusReport(reportId);
            if (kind == ReportKind.WirelessAlt)
            {
                // WirelessAlt differs from Wireless only in byte 6 of this request, which is set
                // to 8.
                request[6] = 8;
            }

            if (kind == ReportKind.ExtendedAlt)
            {
                request[8] = 0;
            }

            // The predicate accepts only replies whose parsed id is nonzero. If nothing arrives
            // before the deadline, the id stays 0.
            var idResponse = GetData(device, request, useLongForm, timeSource, timeoutMilliseconds, cancellationToken, buffer => ParseId(buffer, useLongForm) != 0);
            id = idResponse == null ? 0 : ParseId(idResponse, useLongForm);
        }

        // 0 and the all-ones 48-bit value both mean no usable id. ParseId already folds all-ones
        // to 0, but the ReadValue path goes through ReportProber instead.
        if (id == 0 || id == 0xFFFFFFFFFFFF)
        {
            return default;
        }

        var mapping = LookupDeviceInfo(device.VendorId, device.ProductId, id);

        Logger.Log($"{StringTable.GetString6123()}{id.ToString(StringTable.GetString5568())}{StringTable.GetString1071()}{mapping?.Key}{StringTable.GetString3750()}{device.PhysicalKey}{StringTable.GetString2327()}{device.Path}");
        // The id was read but is not in the table: the result carries no model and no percent, and
        // sets the last flag.
        if (mapping == null)
        {
            return new BatteryProtocol2.BatteryStatus2(null, null, false, true);
        }

        try
        {
            // The battery request is a second exchange. For Basic kinds, only frames starting with
            // 0x87 that FrameCodec can parse are accepted.
            var response = isBasic
                ? prober.RequestReport(device, reportId, isAlt, App.Codecs.FrameCodec.BuildStatusRequest(reportId), buffer => buffer[0] == 0x87 && App.Codecs.FrameCodec.TryParseInfo(buffer, out _), timeoutMilliseconds, cancellationToken, ref attempts, true)
                : GetData(
                    device,
                    useLongForm ? ReportBuilder.BuildInitReport(reportId) : ReportBuilder.BuildQueryReport(reportId),
                    useLongForm,
                    timeSource,
                    timeoutMilliseconds,
                    cancellationToken,
                    buffer => ReportBuilder.TryParseBattery(buffer, reportId, !useLongForm, out _));

            // The predicates discard what they parse, so the accepted response is parsed again
            // here to get the state.
            BatteryState? state = null;
            if (response != null)
            {
                if (isBasic)
                {
                    App.Codecs.FrameCodec.TryParseInfo(response, out state);
                }
                else
                {
                    ReportBuilder.TryParseBattery(response, reportId, !useLongForm, out state);
                }
            }

            // For BasicAlt, the id is read again after a battery reading. A zero id drops the
            // percent. A different id returns that id's model with no percent, and sets the last
            // flag when that model is unknown.
            if (isAlt && state.HasValue)
            {
                var revisedId = prober.ReadValue(device, reportId, true, timeoutMilliseconds, cancellationToken, ref attempts, true);

                if (revisedId == 0)
                {
                    return new BatteryProtocol2.BatteryStatus2(mapping, null, false, false);
                }

                if (revisedId != id)
                {
                    var revisedMapping = LookupDeviceInfo(device.VendorId, device.ProductId, revisedId);
                    return new BatteryProtocol2.BatteryStatus2(revisedMapping, null, false, revisedMapping == null);
                }
            }

            // Reported as charging only while the charging flag is set and the battery is not
            // full.
            var isCharging = state.HasValue && state.Value.Charging && !state.Value.Full;
            return new BatteryProtocol2.BatteryStatus2(mapping, state?.Percent, isCharging, false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Non-cancellation failures are logged with the HResult and return the known model
            // without a percent. Cancellation still propagates.
            Logger.LogError($"{StringTable.GetString6125()}{device.Path}{StringTable.GetString5615()}{exception.HResult.ToString(StringTable.StringAt653())}{StringTable.GetString1784()}{exception.Message}");
            return new BatteryProtocol2.BatteryStatus2(mapping, null, false, false);
        }
    }

    /// <summary>
    /// Sends the request once, then polls until a reply passes the checks or the absolute deadline
    /// passes. In feature mode the reply is fetched with GetFeatureReport; otherwise it is read
    /// with ReadReport.
    /// </summary>
    private static byte[]? GetData(PhysicalDevice device, byte[] data, bool query, ITimeSource timeSource, long timeoutMilliseconds, CancellationToken cancellationToken, Predicate<byte[]> predicate)
    {
        ThrowIfCancellationRequested(cancellationToken);

        if (timeSource.Milliseconds >= timeoutMilliseconds)
        {
            return null;
        }

        Logger.Log($"{StringTable.GetString6126()}{(query ? StringTable.GetString6127() : StringTable.GetString5294())}{StringTable.GetString5634()}{device.Path}{StringTable.GetString3329()}{data.Length}{StringTable.GetString5635()}{Convert.ToHexString(data)}");

        if (query)
        {
            device.SendFeatureReport(data);
        }
        else
        {
            device.WriteReport(data);
        }

        while (timeSource.Milliseconds < timeoutMilliseconds)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A fresh buffer each pass keeps a returned buffer from being overwritten by a later
            // read.
            var buffer = new byte[data.Length];
            var read = buffer.Length;
            if (query)
            {
                // GetFeatureReport needs the report ID in the first byte to know which report to
                // fetch.
                buffer[0] = data[0];

                device.GetFeatureReport(buffer);
            }
            else
            {
                // Waits at most 100 ms per read, or less near the deadline. With 250 ms left it
                // waits 100; with 40 left it waits 40.
                read = device.ReadReport(buffer, (int)Math.Min(100L, timeoutMilliseconds - timeSource.Milliseconds));
            }
            cancellationToken.ThrowIfCancellationRequested();

            if (timeSource.Milliseconds >= timeoutMilliseconds)
            {
                return null;
            }

            // Accepts only full-length replies whose first two bytes match the request's.
            if (read == buffer.Length && buffer[0] == data[0] && buffer[1] == data[1])
            {
                // A feature reply identical to the request carries no answer yet, so it is polled
                // again.
                if (!query || !buffer.AsSpan().SequenceEqual(data))
                {
                    if (predicate(buffer))
                    {
                        return buffer;
                    }
                }
            }

            // Pauses up to 10 ms between polls. The clamp keeps the pause from going negative once
            // the deadline is reached.
            timeSource.Delay((int)Math.Min(10L, Math.Max(0L, timeoutMilliseconds - timeSource.Milliseconds)), cancellationToken);
        }

        return null;
    }

    private static ulong ParseId(ReadOnlySpan<byte> data, bool query)
    {
        // The id is 6 bytes at offset 8 in the long form and offset 5 in the short form. Slice
        // throws if the buffer is shorter than offset plus 6.
        var id = data.Slice(query ? 8 : 5, 6);

        ulong parsedId = 0;
        foreach (var byte1 in id)
        {
            // Big-endian: the bytes 00 00 01 00 00 02 give 0x000001000002, which is 16777218.
            parsedId = parsedId << 8 | byte1;
        }

        return parsedId != 0xFFFFFFFFFFFF ? parsedId : 0;
    }

    private static bool IsWireless(ReportKind kind) => kind is ReportKind.Wireless or ReportKind.WirelessAlt;

    private static void ThrowIfCancellationRequested(CancellationToken cancellationToken)
    {
        // Besides the token, PauseGate can abort the call. Inside GetData's loop, only the token
        // is checked.
        cancellationToken.ThrowIfCancellationRequested();

        PauseGate.ThrowIfDisallowed();
    }

    internal enum ReportKind
    {
        Basic,
        BasicAlt,
        Extended,
        ExtendedAlt,
        Wireless,
        WirelessAlt,
    }
}
