/*
 * Identifies supported HID devices by vendor and product id, checks whether an opened HID
 * interface exposes the report IDs and lengths a profile expects, and reads battery status over
 * one of several report-based protocols. Callers look up a DeviceProfile with FindDevice, use
 * GetReportLengths (which relies on MatchesInterface and MatchesUsage) to judge an interface, and
 * then call QueryDeviceAsync. Every query goes through a caller-supplied exchange function that
 * receives a request frame and a predicate that picks the matching reply; a null reply is treated
 * as failure in every reader. Only the Hidpp20 path also returns an identifier string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using App.Devices;
using HidSharp.Reports;
using Localization;

namespace DeviceProtocol3;

internal static class ReportProtocol
{
    /// <summary>
    /// FindDevice returns null for any vendor id other than this one, so every profile below
    /// belongs to this vendor.
    /// </summary>
    internal const int VendorId = 1133;

    /// <summary>
    /// Looked up by Pid in FindDevice; each Pid appears once, so Array.Find's first-match rule
    /// never hides an entry. The 2869 and 2862 entries share the same two StringTable values but
    /// differ in DeviceClass, which selects a different branch in QueryDeviceAsync.
    /// </summary>
    internal static readonly DeviceProfile[] KnownDevices = new DeviceProfile[]
    {
        new DeviceProfile(49293, StringTable.awp(), StringTable.awQ(), DeviceClass.Hidpp20, 0u, -1, (byte)16, 7, (byte)17, 20, false),
        new DeviceProfile(49321, StringTable.awG(), StringTable.awh(), DeviceClass.Hidpp20, 0u, -1, (byte)16, 7, (byte)17, 20, false),
        new DeviceProfile(2662, StringTable.awq(), StringTable.awR(), DeviceClass.HidppAdc, 4282581506u, 3, (byte)17, 20, (byte)17, 20, false),
        new DeviceProfile(2840, StringTable.awr(), StringTable.awS(), DeviceClass.Report80, 4288675841u, 3, (byte)80, 64, (byte)80, 64, false),
        new DeviceProfile(2885, StringTable.aws(), StringTable.awT(), DeviceClass.Report80, 4288675841u, 3, (byte)80, 64, (byte)80, 64, false),
        new DeviceProfile(2869, StringTable.awt(), StringTable.awU(), DeviceClass.Report80, 4288675841u, 5, (byte)80, 64, (byte)80, 64, false),
        new DeviceProfile(2862, StringTable.awt(), StringTable.awU(), DeviceClass.Report80Legacy, 4288675841u, 3, (byte)80, 64, (byte)80, 64, false),
        new DeviceProfile(2776, StringTable.awu(), StringTable.awV(), DeviceClass.LongReport, 4278386689u, -1, (byte)242, 271, (byte)242, 271, false),
        new DeviceProfile(2844, StringTable.awv(), StringTable.awW(), DeviceClass.Report2, 4281466996u, 8, (byte)2, 64, (byte)2, 64, false),
        new DeviceProfile(2827, StringTable.aww(), StringTable.awX(), DeviceClass.Report2, 4281466996u, -1, (byte)2, 64, (byte)2, 64, false),
        new DeviceProfile(2873, StringTable.awx(), StringTable.awY(), DeviceClass.Report36, 4278190610u, 3, (byte)36, 67, (byte)39, 61, true),
        new DeviceProfile(2783, StringTable.awy(), StringTable.awZ(), DeviceClass.RawReport, 4278190081u, -1, (byte)0, 65, (byte)0, 65, false),
        new DeviceProfile(2591, StringTable.awz(), StringTable.aXA(), DeviceClass.FeatureReport, 4278190081u, -1, (byte)255, 64, (byte)255, 64, true)
    };

    /// <summary>
    /// Returns the matching profile or null; Array.Find yields the default (null) when no Pid
    /// matches.
    /// </summary>
    internal static DeviceProfile FindDevice(int vendorId, int productId)
    {
        return vendorId switch
        {
            VendorId => Array.Find(KnownDevices, (System.Predicate<DeviceProfile>)((DeviceProfile device) => device.Pid == productId)),
            _ => null,
        };
    }

    /// <summary>
    /// Returns (0, false) when the interface is rejected. Otherwise the int is the usable output
    /// report length (0 if none fits) and the bool says whether a fitting input report exists.
    /// </summary>
    internal static System.ValueTuple<int, bool> GetReportLengths(DeviceProfile device, string path, HidSharp.Reports.ReportDescriptor descriptor)
    {
        // A RawReport profile is rejected on descriptors that use report IDs, and any profile is
        // rejected when the path fails the interface check.
        if (device.Kind == DeviceClass.RawReport && descriptor.ReportsUseID || !MatchesInterface(device, path))
        {
            return default(System.ValueTuple<int, bool>);
        }
        // Keeps only the device items with at least one usage accepted by MatchesUsage; reports
        // from other collections are ignored.
        HidSharp.Reports.DeviceItem[] items = System.Linq.Enumerable.ToArray<HidSharp.Reports.DeviceItem>(System.Linq.Enumerable.Where<HidSharp.Reports.DeviceItem>((System.Collections.Generic.IEnumerable<HidSharp.Reports.DeviceItem>)descriptor.DeviceItems, (System.Func<HidSharp.Reports.DeviceItem, bool>)((HidSharp.Reports.DeviceItem item) => System.Linq.Enumerable.Any<uint>(((HidSharp.Reports.DescriptorItem)item).Usages.GetAllValues(), (System.Func<uint, bool>)((uint usage) => MatchesUsage(device, usage))))));
        // Profiles flagged Feature send through feature reports instead of output reports.
        System.Collections.Generic.IEnumerable<HidSharp.Reports.Report> outputReports = ((device.Feature) ? System.Linq.Enumerable.SelectMany<HidSharp.Reports.DeviceItem, HidSharp.Reports.Report>((System.Collections.Generic.IEnumerable<HidSharp.Reports.DeviceItem>)items, (System.Func<HidSharp.Reports.DeviceItem, System.Collections.Generic.IEnumerable<HidSharp.Reports.Report>>)((HidSharp.Reports.DeviceItem item) => item.FeatureReports)) : System.Linq.Enumerable.SelectMany<HidSharp.Reports.DeviceItem, HidSharp.Reports.Report>((System.Collections.Generic.IEnumerable<HidSharp.Reports.DeviceItem>)items, (System.Func<HidSharp.Reports.DeviceItem, System.Collections.Generic.IEnumerable<HidSharp.Reports.Report>>)((HidSharp.Reports.DeviceItem item) => item.OutputReports)));
        // FeatureReport profiles also read replies from feature reports, so both directions use
        // the same report list.
        System.Collections.Generic.IEnumerable<HidSharp.Reports.Report> inputReports = ((device.Kind == DeviceClass.FeatureReport) ? System.Linq.Enumerable.SelectMany<HidSharp.Reports.DeviceItem, HidSharp.Reports.Report>((System.Collections.Generic.IEnumerable<HidSharp.Reports.DeviceItem>)items, (System.Func<HidSharp.Reports.DeviceItem, System.Collections.Generic.IEnumerable<HidSharp.Reports.Report>>)((HidSharp.Reports.DeviceItem item) => item.FeatureReports)) : System.Linq.Enumerable.SelectMany<HidSharp.Reports.DeviceItem, HidSharp.Reports.Report>((System.Collections.Generic.IEnumerable<HidSharp.Reports.DeviceItem>)items, (System.Func<HidSharp.Reports.DeviceItem, System.Collections.Generic.IEnumerable<HidSharp.Reports.Report>>)((HidSharp.Reports.DeviceItem item) => item.InputReports)));
        // Both the report ID and the exact length must match; a report with the right ID but
        // another length still gives 0.
        int outputLength = ((!System.Linq.Enumerable.Any<HidSharp.Reports.Report>(outputReports, (System.Func<HidSharp.Reports.Report, bool>)((HidSharp.Reports.Report report) => report.ReportID == device.OutputId && report.Length == device.OutputLength))) ? 0 : device.OutputLength);
        bool hasInput = System.Linq.Enumerable.Any<HidSharp.Reports.Report>(inputReports, (System.Func<HidSharp.Reports.Report, bool>)((HidSharp.Reports.Report report) => report.ReportID == device.InputId && report.Length == device.InputLength));
        // Hidpp20 interfaces also accept the fixed ID/length pairs 16/7 (input) and 17/20 (output)
        // when the profile's own pair is missing.
        if (device.Kind == DeviceClass.Hidpp20)
        {
            hasInput |= System.Linq.Enumerable.Any<HidSharp.Reports.Report>(inputReports, (System.Func<HidSharp.Reports.Report, bool>)((HidSharp.Reports.Report report) => report.ReportID == 16 && report.Length == 7));
            // The 17/20 output fallback applies only if the profile's own output report was not
            // found, so a found length is never overwritten.
            if (outputLength == 0 && System.Linq.Enumerable.Any<HidSharp.Reports.Report>(outputReports, (System.Func<HidSharp.Reports.Report, bool>)((HidSharp.Reports.Report report) => report.ReportID == 17 && report.Length == 20)))
            {
                outputLength = 20;
            }
        }
        return new System.ValueTuple<int, bool>(outputLength, hasInput);
    }

    /// <summary>
    /// A negative Interface disables the check and every path matches. Otherwise the path must
    /// contain one of two built strings or end with a third, compared case-insensitively; all three
    /// start with the same StringTable piece and the interface number formatted the same way.
    /// </summary>
    internal static bool MatchesInterface(DeviceProfile device, string path)
    {
        if (device.Interface >= 0)
        {
            string val = path;
            System.Runtime.CompilerServices.DefaultInterpolatedStringHandler val2 = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(5, 1);
            val2.AppendLiteral(StringTable.apQ());
            val2.AppendFormatted<int>(device.Interface, StringTable.aBN());
            val2.AppendLiteral(StringTable.qt());
            if (!val.Contains(val2.ToStringAndClear(), System.StringComparison.OrdinalIgnoreCase))
            {
                string val3 = path;
                val2 = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(5, 1);
                val2.AppendLiteral(StringTable.apQ());
                val2.AppendFormatted<int>(device.Interface, StringTable.aBN());
                val2.AppendLiteral(StringTable.ph());
                if (!val3.Contains(val2.ToStringAndClear(), System.StringComparison.OrdinalIgnoreCase))
                {
                    string val4 = path;
                    val2 = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(4, 1);
                    val2.AppendLiteral(StringTable.apQ());
                    val2.AppendFormatted<int>(device.Interface, StringTable.aBN());
                    return val4.EndsWith(val2.ToStringAndClear(), System.StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// With a nonzero profile Usage only that exact value matches. With zero, each unsigned
    /// subtraction tests a pair of consecutive values: a usage below the base wraps to a huge
    /// number and fails, so 4278190081 and 4278190082 pass but 4278190080 does not.
    /// </summary>
    internal static bool MatchesUsage(DeviceProfile device, uint usage)
    {
        return ((device.Usage != 0) ? (usage == device.Usage) : ((usage - 4278190081u <= 1 || usage - 4282581505u <= 1 || usage - 4282581761u <= 1) ? true : false));
    }

    /// <summary>
    /// Dispatches on the profile kind. Kinds with no branch, such as RawReport, produce no reading
    /// and return null.
    /// </summary>
    internal static async System.Threading.Tasks.Task<System.Nullable<BatteryInfo>> QueryDeviceAsync(DeviceProfile device, BatteryReadingCache cache, System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        if (device.Kind == DeviceClass.Hidpp20)
        {
            // Only this path can return a non-null identifier alongside the reading.
            return await ReadDeviceAsync(device.Pid, cache, exchange);
        }
        BatteryReading2? reading = device.Kind switch
        {
            DeviceClass.Report80 or DeviceClass.Report80Legacy => await UnreadReports.QueryReport80Async((byte)80, device.Kind == DeviceClass.Report80, exchange),
            DeviceClass.LongReport => await TryReadAsync(exchange),
            DeviceClass.HidppAdc => await ProbeAsync(device.Pid, cache, exchange),
            DeviceClass.Report2 => await ReadKindAsync(exchange),
            DeviceClass.Report36 => await ReadAsync(exchange),
            DeviceClass.FeatureReport => await ReadLevelAsync(exchange),
            _ => default(BatteryReading2?),
        };
        // Readings from the non-Hidpp20 paths carry no identifier.
        return (reading.HasValue ? new BatteryInfo(reading.Value, null) : default(BatteryInfo?));
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryInfo>> ReadDeviceAsync(int pid, BatteryReadingCache cache, System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        // Sends function 0 to feature index 0 with the 16-bit address split high byte first; for
        // example 4100 becomes bytes 16 and 4. A missing reply reads as 0, which callers treat as
        // unavailable.
        async Task<byte> ReadByteAsync(int address)
        {
            byte[]? reply = await SendCommandAsync(exchange, 0, 0, (byte)(address >> 8), (byte)address, 1);
            return (reply != null) ? reply[0] : ((byte)0);
        }

        byte infoIndex = await ReadByteAsync(3);
        // Both 0 and 255 mean the lookup gave no usable index.
        if (infoIndex == 0 || infoIndex == byte.MaxValue)
        {
            return null;
        }
        // Queries function 0 of the found index and requires at least 12 bytes after the 4-byte
        // header.
        byte[]? info = await SendCommandAsync(exchange, infoIndex, 0, 0, 0, 12);
        int alternateModel = ((pid == 49293) ? 16511 : 16574);
        // The reply is accepted only if one of its candidate words equals the product id or the
        // alternate value picked for it.
        if (info == null || !ContainsModelId(info, pid, alternateModel))
        {
            return null;
        }
        byte[]? serial = null;
        // Bit 0 of payload byte 14 controls whether a second query (function 2) is made; when it
        // is clear, serial stays null and is passed that way to the formatter.
        if (info.Length > 14 && (info[14] & 1) != 0)
        {
            serial = await SendCommandAsync(exchange, infoIndex, 2, 0, 0, 11);
        }
        string identifier = IdentifierFormatter.FormatIdentifier(info, serial);
        if (pid == 49293)
        {
            // Only product 49293 stores its identifier in the cache.
            cache.SetDeviceId(identifier);
        }
        int feature = ((pid == 49293) ? 4097 : 4100);
        byte batteryIndex = await ReadByteAsync(feature);
        if (batteryIndex == 0 || batteryIndex == byte.MaxValue)
        {
            return null;
        }
        // Address 4100 is read with function 1 and handed to ParseUnifiedBatteryStatus; address
        // 4097 uses function 0 and ReadingCalculator.
        byte[]? battery = await SendCommandAsync(exchange, batteryIndex, (feature == 4100) ? 1 : 0, 0, 0, 3);
        BatteryReading2? reading = ((feature == 4100) ? BatteryStatusService.ParseUnifiedBatteryStatus(battery, 2) : ReadingCalculator.CalculateFromFrame(pid, feature, battery, cache));
        return (reading.HasValue ? new BatteryInfo(reading.Value, identifier) : default(BatteryInfo?));
    }

    private static bool ContainsModelId(byte[] info, int modelId, int alternateModelId)
    {
        // Checks big-endian 16-bit words at payload offsets 7, 9 and 11, stopping at the first
        // pair that would run past the array. For example bytes 64 and 127 at offsets 7 and 8 give
        // 16511.
        for (int offset = 7; offset <= 11; offset += 2)
        {
            if (offset + 1 >= info.Length)
            {
                break;
            }
            int candidate = (info[offset] << 8) | info[offset + 1];
            if (candidate == modelId || candidate == alternateModelId)
            {
                return true;
            }
        }
        return false;
    }

    private static async System.Threading.Tasks.Task<byte[]?> SendCommandAsync(System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange, byte featureIndex, int function, byte firstArg = 0, byte secondArg = 0, int extraLength = 0)
    {
        // The function number goes in the high nibble and 11 in the low nibble, so function 2
        // gives 43.
        byte functionCode = (byte)((function << 4) | 11);
        // Seven-byte request: report ID 16, 255, the feature index, the function code, two
        // argument bytes and a zero pad.
        byte[] request = new byte[7] { 16, byte.MaxValue, featureIndex, functionCode, firstArg, secondArg, 0 };
        byte[] response = await exchange(request, (byte[] reply) =>
        {
            if (reply.Length >= 5 && (reply[0] == 16 || reply[0] == 17) && reply[1] == byte.MaxValue)
            {
                // A reply whose bytes 1–6 equal the request's is rejected as an echo of the
                // request; replies shorter than 7 bytes skip this comparison.
                if (reply.Length < 7 || !System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan<byte>(reply, 1, 6), System.MemoryExtensions.AsSpan<byte>(request, 1, 6)))
                {
                    // Accepts either a normal reply (index and function code at bytes 2–3, at
                    // least 4 + extraLength bytes long) or an error reply (255 at byte 2, then the
                    // index and function code).
                    return (reply.Length >= 4 + extraLength && reply[2] == featureIndex && reply[3] == functionCode) || (reply[2] == byte.MaxValue && reply[3] == featureIndex && reply[4] == functionCode);
                }
            }
            return false;
        });
        // Error replies become null; normal replies return everything after the 4-byte header, so
        // payload index 0 is response byte 4.
        return ((response == null || response[2] == byte.MaxValue) ? null : response[4..]);
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryReading2>> ProbeAsync(int pid, BatteryReadingCache cache, System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        // A 20-byte frame that starts with 17, 255, 7, 1 and is zero-padded.
        byte[] request = CreateFrame(20, 17, byte.MaxValue, 7, 1);
        // Matches a reply that repeats the first four request bytes and carries a payload that
        // IsValidFrame accepts, or the fixed error form that starts with 17, 255, 255.
        byte[] response = await exchange(request, (byte[] reply) => reply.Length >= 7 && (System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan<byte>(reply, 0, 4), System.MemoryExtensions.AsSpan<byte>(request, 0, 4)) && ReadingCalculator.IsValidFrame(System.MemoryExtensions.AsSpan<byte>(reply, 4)) || System.MemoryExtensions.SequenceEqual<byte>(System.MemoryExtensions.AsSpan<byte>(reply, 0, 5), new byte[5] { 17, byte.MaxValue, byte.MaxValue, 7, 1 })));
        // The error form passes the predicate but is turned into null here because byte 2 is 255.
        if (response != null && response[2] != byte.MaxValue)
        {
            return ReadingCalculator.CalculateFromFrame(pid, 7968, System.MemoryExtensions.AsSpan<byte>(response, 4), cache);
        }
        return null;
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryReading2>> TryReadAsync(System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        byte[] prefix = new byte[16]
        {
            242, 1, 5, 30, 250, 130, 64, 206, 0, 0,
            0, 32, 0, 0, 0, 0
        };

        // Each request is the fixed 16-byte prefix, the code, 11 and the payload, zero-padded to
        // 271 bytes. A normal reply echoes the code and 11 at bytes 16–17; an error reply has 255,
        // the code and 11 at bytes 16–18.
        async Task<byte[]?> ExchangeFrame(byte code, byte[] payload, int extraLength)
        {
            System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
            list.AddRange(prefix);
            list.Add(code);
            list.Add(11);
            list.AddRange(payload);
            byte[] request = CreateFrame(271, list.ToArray());
            byte[] response = await exchange(request, (byte[] reply) => reply.Length >= 19 && reply[0] == 242 && reply[1] == 0 && ((reply[16] == code && reply[17] == 11 && reply.Length >= 18 + extraLength) || (reply[16] == byte.MaxValue && reply[17] == code && reply[18] == 11)));
            // Error replies give null; otherwise the data after byte 17 is returned.
            return ((response == null || response[16] == byte.MaxValue) ? null : response[18..]);
        }

        // The first exchange asks code 0 for an index; 0, 255 or no reply stops the read.
        byte[]? index = await ExchangeFrame(0, new byte[2] { 1, 4 }, 1);
        if (index == null || index[0] == 0 || index[0] == byte.MaxValue)
        {
            return null;
        }
        // The second exchange sends the returned index as the code and needs at least 3 bytes
        // after the header; a null status is passed unchanged to ParseLongReportStatus.
        byte[]? status = await ExchangeFrame(index[0], Array.Empty<byte>(), 3);
        return UnreadReports.ParseLongReportStatus(status);
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryReading2>> ReadKindAsync(System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        // The predicate checks that the length byte at offset 2 is at least 6 and fits the buffer,
        // and that the level byte at offset 6 is no more than 100.
        byte[] response = await exchange(CreateFrame(64, 2, 12, 3, 0, 6, 12), (byte[] reply) => reply.Length >= 9 && reply[0] == 2 && reply[1] == 12 && reply[2] >= 6 && reply[2] + 3 <= reply.Length && reply[3] == 0 && reply[4] == 6 && (reply[5] == 0 || reply[5] == 12) && !(reply[6] > 100));
        if (response != null)
        {
            // State comes from byte 8 and the level: 0 gives Discharging even at 100, otherwise
            // 100 gives Full and anything lower gives Charging.
            return new BatteryReading2(response[6], (response[8] == 0) ? BatteryState.Discharging : ((response[6] == 100) ? BatteryState.Full : BatteryState.Charging), -1, false);
        }
        return null;
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryReading2>> ReadAsync(System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        byte[] header = new byte[4] { 39, 43, 0, 11 };
        // A 67-byte request starting 36, 43, 0; the reply must start with 39, 43, 0, 11 and have a
        // level byte at offset 14 of at most 100.
        byte[] response = await exchange(CreateFrame(67, 36, 43, 0), (byte[] reply) => reply.Length >= 15 && System.MemoryExtensions.StartsWith<byte>(System.MemoryExtensions.AsSpan<byte>(reply), header) && !(reply[14] > 100));
        if (response != null)
        {
            return new BatteryReading2((double)response[14], BatteryState.Unknown, -1, false);
        }
        return null;
    }

    private static async System.Threading.Tasks.Task<System.Nullable<BatteryReading2>> ReadLevelAsync(System.Func<byte[], System.Func<byte[], bool>, System.Threading.Tasks.Task<byte[]>> exchange)
    {
        byte[] response = await exchange(CreateFrame(64, byte.MaxValue, 9, 0, 253, 244, 16, 5, 177, 191, 160, 4), (byte[] reply) =>
        {
            if (reply.Length >= 14 && reply[0] == byte.MaxValue)
            {
                byte level = reply[13];
                // Raw values outside 44–91 are rejected, so the scaling below stays within 0–100.
                return level >= 44 && !(level > 91);
            }
            return false;
        });
        if (response != null)
        {
            // Maps 44–91 onto 0–100 with integer division: 91 gives 100, 44 gives 0, and 67 gives
            // 2300 / 47 = 48.
            return new BatteryReading2((double)((response[13] - 44) * 100 / 47), BatteryState.Unknown, -1, true);
        }
        return null;
    }

    /// <summary>
    /// Returns a zero-filled buffer of the given length with the prefix copied to its start; a
    /// prefix longer than length makes CopyTo throw.
    /// </summary>
    private static byte[] CreateFrame(int length, params byte[] prefix)
    {
        byte[] frame = new byte[length];
        prefix.CopyTo(frame, 0);
        return frame;
    }
}
