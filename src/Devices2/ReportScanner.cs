/*
 * Reads battery data from one HID device over feature or input/output reports. SelectInterface
 * picks the send and receive reports for a device family. Exchange sends one report, then polls
 * replies until an accept predicate matches or the shared ScanBudget runs out. Profiled Bragi
 * receivers are walked slot by slot, reading the slot mask, vendor, product, level and flags as
 * separate requests; other families use one request parsed by TryParseReport. Results gather in a
 * ReadingBatch, and waits check cancellation and PauseGate through CheckCancellation.
 */
using System.Text.RegularExpressions;
using Core;
using EasyBluetooth.Services;

namespace Devices2;

/// <summary>
/// A single battery reading: which slot it belongs to, the model detected for
/// that slot, the normalized percent, and weak charging info (may be null).
/// </summary>
internal readonly record struct BatteryReading2(
    byte Slot,
    DeviceDefinition? Model,
    int Percent,
    bool? Charging,
    int Raw,
    DateTimeOffset SampleTime);

/// <summary>
/// Holds the output of one ReadDevice call. Identities maps a slot to its catalog model, with null
/// for a slot that answered but belongs to another vendor or is not an allowed product.
/// ConnectedSlots is the raw mask from message 54 and is set only for profiled receivers.
/// </summary>
internal sealed class ReadingBatch
{
    internal List<BatteryReading2> Readings { get; } = [];
    internal Dictionary<byte, DeviceDefinition?> Identities { get; } = [];
    internal uint? ConnectedSlots { get; set; }
}

/// <summary>
/// Time allowance of 3000 ms measured from construction, shared by every exchange that receives it.
/// </summary>
internal sealed class ScanBudget
{
    private readonly TimeProvider _time;
    private readonly long _start;

    public ScanBudget(TimeProvider time)
    {
        _time = time;
        _start = _time.GetTimestamp();
    }

    /// <summary>
    /// Clamped at zero: after 3200 ms it reads 0 rather than -200, which callers treat as
    /// exhausted.
    /// </summary>
    internal int Remaining =>
        Math.Max(0, 3000 - (int)_time.GetElapsedTime(_start).TotalMilliseconds);
}

internal sealed class ReportScanner(TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>
    /// Returns an empty batch when the budget is spent, the device is not in the catalog or no
    /// usable interface exists. Receiver read failures are logged and keep partial results; other
    /// failures propagate.
    /// </summary>
    internal ReadingBatch ReadDevice(
        IHidDevice root,
        ScanBudget budget,
        CancellationToken cancel)
    {
        var result = new ReadingBatch();
        CheckCancellation(cancel);
        if (budget.Remaining == 0 ||
            !DeviceCatalog2.IsKnown(root.ProductId, root.VendorId))
            return result;

        var family = DeviceCatalog2.GetFamily(root.ProductId, root.VendorId);
        var transport = SelectInterface(root, family);
        if (transport is null)
        {
            Logger.LogDebug(
                $"BatteryPoller: no supported read/response reports for 0x{root.ProductId:X4} at {root.Path}");
            return result;
        }

        CheckCancellation(cancel);
        root.Close();

        if (family == DeviceFamilies.Bragi)
        {
            if (DeviceCatalog2.HasProfile(root.ProductId, root.VendorId))
            {
                try
                {
                    ReadReceiverSlots(root, transport, budget, cancel, result);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Logger.Log(
                        $"BatteryPoller: receiver read for {root.Path} stopped after {result.Readings.Count} readings (0x{ex.HResult:X8}): {ex.Message}");
                }
            }
            else
            {
                var model = DeviceCatalog2.FindDevice(root.ProductId, root.VendorId);
                // Non-receiver Bragi devices record their catalog model as the identity of slot 0,
                // even when the lookup returns null.
                result.Identities[0] = model;
                ReadSlot(
                    root,
                    transport,
                    (byte)0,
                    model,
                    budget,
                    cancel,
                    result);
            }
        }
        else
        {
            var model = DeviceCatalog2.FindDevice(root.ProductId, root.VendorId);
            // SteppedLevel devices get a 64-byte request starting with 14, 80; all other non-Bragi
            // families get the single byte 100. A reply is accepted only when TryParseReport
            // succeeds, and it is then parsed again to obtain the values.
            var request = family == DeviceFamilies.SteppedLevel ? new byte[64] : new byte[1];
            if (family == DeviceFamilies.SteppedLevel)
            {
                request[0] = 14;
                request[1] = 80;
            }
            else
            {
                request[0] = 100;
            }

            var data = Exchange(
                root,
                transport,
                transport.BuildSendReport(request),
                budget,
                cancel,
                m => TryParseReport(family, m, out _, out _, out _));
            if (data is not null &&
                TryParseReport(family, data, out int percent, out bool charging, out int raw))
            {
                result.Readings.Add(new BatteryReading2(
                    0,
                    model,
                    percent,
                    charging,
                    raw,
                    _clock.GetUtcNow()));
            }
        }

        return result;
    }

    // --------------------------- Bragi read path ---------------------------

    private void ReadReceiverSlots(
        IHidDevice root,
        ReportExchange exchange,
        ScanBudget budget,
        CancellationToken cancel,
        ReadingBatch result)
    {
        // Message 54 returns a 32-bit mask of connected slots; without a reply nothing is
        // recorded. Slots are scanned from 1, so bit 0 never counts, up to 7 for a two-byte header
        // and 31 otherwise, stopping when the budget runs out.
        uint? connected = ReadValue(root, exchange, 0, 54, budget, cancel);
        if (!connected.HasValue)
            return;

        result.ConnectedSlots = connected.Value;
        int maxSlots = exchange.BragiHeaderLength == 2 ? 7 : 31;
        for (byte slot = 1; slot <= maxSlots && budget.Remaining > 0; slot++)
        {
            // Slot 3, for example, tests bit 0x08.
            bool present = ((int)connected.Value & (1 << slot)) != 0;
            if (!present) continue;

            uint? vendor = ReadValue(root, exchange, slot, 17, budget, cancel);
            // A missing vendor or product reply ends the whole scan, while a foreign vendor only
            // marks that slot's identity as null.
            if (!vendor.HasValue) break;
            if (vendor.Value != root.VendorId)
            {
                result.Identities[slot] = null;
                continue;
            }

            uint? productId = ReadValue(root, exchange, slot, 18, budget, cancel);
            if (!productId.HasValue) break;

            // The level is read only for slots whose product the catalog allows on this receiver
            // and resolves to a model.
            var model = DeviceCatalog2.IsAllowedProduct(
                    root.ProductId,
                    (int)productId.Value,
                    root.VendorId,
                    (int)vendor.Value)
                ? DeviceCatalog2.FindDevice(
                    (int)productId.Value,
                    (int)vendor.Value)
                : null;
            result.Identities[slot] = model;
            if (model is not null)
                ReadSlot(
                    root,
                    exchange,
                    slot,
                    model,
                    budget,
                    cancel,
                    result);
        }
    }

    private void ReadSlot(
        IHidDevice root,
        ReportExchange exchange,
        byte receiver,
        DeviceDefinition? model,
        ScanBudget budget,
        CancellationToken cancel,
        ReadingBatch result)
    {
        // Message 15 gives the level in tenths: 823 gives 82 percent with Raw 823. Values above
        // 1000, or no reply, add no reading. The sample time is taken before the flags read.
        uint? status = ReadValue(root, exchange, receiver, 15, budget, cancel);
        if (!status.HasValue || status.Value > 1000) return;
        var sampleTime = _clock.GetUtcNow();
        uint? flags = null;
        try
        {
            // A failing flags read is logged and leaves charging unknown instead of dropping the
            // level.
            flags = ReadValue(root, exchange, receiver, 16, budget, cancel);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Log($"BatteryPoller: flag read for {root.Path}: {ex.Message}");
        }

        // Only low flag bytes 0 to 3 are understood: 1 or 3 mean charging and 0 or 2 mean not
        // charging. Any other value gives null.
        bool? charging = flags.HasValue && (byte)flags.Value <= 3
            ? (byte)flags.Value is 1 or 3
            : null;
        result.Readings.Add(new BatteryReading2(
            receiver,
            model,
            (int)status.Value / 10,
            charging,
            (int)status.Value,
            sampleTime));
    }

    /// <summary>
    /// The request layout depends on header length. With 2 it is [0x08|receiver, 0x02, id, 0]; with
    /// 3, [receiver, 0x01, 0x02, id, 0]; with 4, [receiver, 0x01, 0, 0x02, id, 0]. For example,
    /// receiver 3 and id 15 with header 2 give 0B 02 0F 00.
    /// </summary>
    private uint? ReadValue(
        IHidDevice root,
        ReportExchange exchange,
        byte receiver,
        byte messageId,
        ScanBudget budget,
        CancellationToken cancel)
    {
        int headerLength = exchange.BragiHeaderLength;
        var payload = new byte[headerLength + 2];
        payload[0] = headerLength == 2 ? (byte)(0x08 | receiver) : receiver;
        if (headerLength > 2) payload[1] = 0x01;
        payload[headerLength - 1] = 0x02;
        payload[headerLength] = messageId;

        var req = exchange.BuildSendReport(payload);
        var data = Exchange(
            root,
            exchange,
            req,
            budget,
            cancel,
            m => IsBragiResponse(
                m,
                headerLength,
                receiver,
                messageId));
        if (data is null) return null;
        // The value follows the header and one status byte and is little-endian: bytes 34 03 give
        // 0x0334 = 820. Message 54 reads four bytes; all others read two.
        int valueOffset = headerLength + 1;
        uint value = data[valueOffset] | ((uint)data[valueOffset + 1] << 8);
        return messageId == 54
            ? value | ((uint)data[valueOffset + 2] << 16) |
                ((uint)data[valueOffset + 3] << 24)
            : value;
    }

    /// <summary>
    /// A reply matches when it is long enough for the value and echoes the receiver in byte 0,
    /// without the 0x08 used in two-byte requests. It also needs zero in byte 1 for three- and
    /// four-byte headers, zero in byte 2 for four-byte headers, 0x02 at the end of the header and a
    /// zero status byte. The message id itself is not compared.
    /// </summary>
    private static bool IsBragiResponse(
        byte[] response,
        int bragiHeaderLength,
        byte receiver,
        byte messageId)
    {
        // Requires headerLength+3 bytes for two-byte values (5 with a two-byte header), or
        // headerLength+5 for the four-byte mask of message 54.
        if (response.Length < bragiHeaderLength + (messageId == 54 ? 5 : 3))
            return false;
        return response[0] == receiver &&
            (bragiHeaderLength == 2 || response[1] == 0) &&
            (bragiHeaderLength != 4 || response[2] == 0) &&
            response[bragiHeaderLength - 1] == 0x02 &&
            response[bragiHeaderLength] == 0;
    }

    // --------------------------- Raw exchange ------------------------------

    private byte[]? Exchange(
        IHidDevice root,
        ReportExchange exchange,
        byte[] req,
        ScanBudget budget,
        CancellationToken cancel,
        Func<byte[], bool> accept)
    {
        // Sends req once, then receives until accept matches. Feature exchanges make a single GET
        // round and return null on a mismatch. Input exchanges keep reading with a timeout of at
        // most 250 ms each until the budget is spent, logging and skipping unmatched replies.
        CheckCancellation(cancel);
        if (budget.Remaining == 0) return null;
        string kind = exchange.Feature ? "feature" : "input";
        Logger.LogDebug($"BatteryPoller: {root.PhysicalKey} at {root.Path} pid=0x{root.ProductId:X4} {kind} n={req.Length} {Convert.ToHexString(req)}");

        if (exchange.Feature)
            root.SendFeatureReport(req);
        else
            root.SendOutputReport(req);

        while (budget.Remaining > 0)
        {
            cancel.ThrowIfCancellationRequested();
            var buf = new byte[exchange.Receive.Length];
            int n;
            if (exchange.Feature)
            {
                CheckCancellation(cancel);
                buf[0] = exchange.Receive.Id;
                root.SendRequest(buf);
                n = buf.Length;
            }
            else
            {
                n = root.ReadReport(buf, Math.Min(250, budget.Remaining));
            }

            // GetReceiveLength decides how many bytes past ReceiveOffset form the payload; a
            // non-positive length, or a count outside the buffer, skips the reply.
            int length = n > 0 && n <= buf.Length ? exchange.GetReceiveLength(buf.AsSpan(0, n)) : 0;
            if (length > 0)
            {
                var payload = buf.AsSpan(exchange.ReceiveOffset, length).ToArray();
                if (accept(payload))
                {
                    Logger.LogDebug($"BatteryPoller: rx {root.Path} n={n} off={exchange.ReceiveOffset} {Convert.ToHexString(buf.AsSpan(0, exchange.ReceiveOffset + length))}");
                    return payload;
                }
            }

            if (n > 0)
                Logger.LogDebug($"BatteryPoller: rx {root.Path} unmatched n={n}");

            if (exchange.Feature)
                return null;
        }

        return null;
    }

    /// <summary>
    /// Returns null when the family's required reports are absent, which leaves the device unread.
    /// </summary>
    internal static ReportExchange? SelectInterface(
        IHidDevice root,
        DeviceFamilies productProfile)
    {
        var reports = root.Reports;

        if (productProfile == DeviceFamilies.Bragi)
        {
            string? protocol = root.BragiProtocol?.Trim();
            // Bragi needs a "v<number>" token in the protocol string, unless the protocol is empty
            // and the product id is one of the two legacy roots. Version 1 uses a four-byte
            // header; otherwise a protocol containing 'H' uses three and anything else uses two,
            // so "v2" gives 2.
            bool legacyRoot = string.IsNullOrEmpty(protocol) &&
                (root.ProductId == 7083 || root.ProductId == 7132);
            var posixVersion = Regex.Match(protocol ?? "", @"\bv(\d+)\b");
            if (!legacyRoot && !posixVersion.Success) return null;

            int bragiHeaderLength = !legacyRoot && posixVersion.Groups[1].Value == "1"
                ? 4
                : protocol?.Contains('H') == true ? 3 : 2;
            // Output report 2 carries requests. Input reports 0 to 2 that are long enough for
            // header plus reply are ordered longest first, then by id, and the first becomes the
            // receive report. A missing output report is detected by its zero Length.
            var outputReport = reports.FirstOrDefault(r0 =>
                r0.Kind == ReportKind.Output &&
                r0.Id == 2 &&
                r0.Length >= 6);
            int minLength = bragiHeaderLength +
                (DeviceCatalog2.HasProfile(root.ProductId, root.VendorId) ? 6 : 4);
            var inputReports = reports.Where(r0 =>
                    r0.Kind == ReportKind.Input &&
                    r0.Id <= 2 &&
                    r0.Length >= minLength)
                .OrderByDescending(r0 => r0.Length)
                .ThenBy(r0 => r0.Id)
                .ToArray();
            if (outputReport.Length == 0 || inputReports.Length == 0) return null;
            // Legacy roots also require an exact output length, 1025 or 65 depending on the
            // product.
            if (legacyRoot &&
                outputReport.Length != (root.ProductId == 7083 ? 1025 : 65))
                return null;
            if (outputReport.Length < bragiHeaderLength + 3) return null;

            return new ReportExchange(
                outputReport,
                inputReports[0],
                false,
                1,
                1,
                bragiHeaderLength,
                inputReports);
        }

        // StatusReport devices send on output report 201 and read input report 100, using a
        // two-byte header length.
        if (productProfile == DeviceFamilies.StatusReport)
        {
            var send = reports.FirstOrDefault(r0 =>
                r0.Kind == ReportKind.Output &&
                r0.Id == 201 &&
                r0.Length >= 2);
            var receive = reports.FirstOrDefault(r0 =>
                r0.Kind == ReportKind.Input &&
                r0.Id == 100 &&
                r0.Length >= 5);
            if (send.Length <= 0 || receive.Length <= 0)
                return null;
            return new ReportExchange(send, receive, false, 1, 0, 2, null);
        }

        // Other families need a pair of id-0 reports of length 65 or 66, either output/input or
        // feature/feature, with offsets of length minus 64 (66 gives 2). When both kinds qualify,
        // or neither does, no interface is chosen.
        var candidates = new List<ReportExchange>();
        foreach (bool useFeature in new[] { false, true })
        {
            var send = reports.FirstOrDefault(r0 =>
                r0.Kind == (useFeature ? ReportKind.Feature : ReportKind.Output) &&
                r0.Id == 0 &&
                r0.Length is 65 or 66);
            var receive = reports.FirstOrDefault(r0 =>
                r0.Kind == (useFeature ? ReportKind.Feature : ReportKind.Input) &&
                r0.Id == 0 &&
                r0.Length == send.Length);
            if (send.Length > 0 && receive.Length > 0)
                candidates.Add(new ReportExchange(
                    send,
                    receive,
                    useFeature,
                    send.Length - 64,
                    receive.Length - 64,
                    2,
                    null));
        }

        return candidates.Count == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// SteppedLevel replies are 64 bytes that echo 14, 80 and carry a level from 1 to 5 in byte 4,
    /// mapped to 7, 23, 40, 75 or 100 percent; byte 5 of 2 or 3 means charging. For example, level
    /// 3 gives 40 percent with Raw 3.
    /// </summary>
    internal static bool TryParseReport(
        DeviceFamilies family,
        ReadOnlySpan<byte> data,
        out int percent,
        out bool charging,
        out int raw)
    {
        percent = raw = 0;
        charging = false;

        if (family == DeviceFamilies.SteppedLevel)
        {
            if (data.Length < 64 || data[0] != 14 || data[1] != 80 ||
                data[4] < 1 || data[4] > 5)
                return false;
            raw = data[4];
            percent = raw switch
            {
                1 => 7,
                2 => 23,
                3 => 40,
                4 => 75,
                _ => 100,
            };
            charging = data[5] is 2 or 3;
            return true;
        }

        // Other replies start with 100 and need bit 0x80 set in byte 3, a state of 1, 2, 4 or 5 in
        // the low three bits of byte 4, and a percent of at most 100 in the low seven bits of byte
        // 2. States 4 and 5 mean charging; for example, byte 2 of 0xD5 gives 85.
        if (data.Length < 5 || data[0] != 100 || (data[3] & 0x80) == 0)
            return false;
        int state = data[4] & 7;
        if (state is not (1 or 2 or 4 or 5) || (data[2] & 0x7F) > 100)
            return false;
        percent = raw = data[2] & 0x7F;
        charging = state is 4 or 5;
        return true;
    }

    /// <summary>
    /// Besides the token, PauseGate.ThrowIfDisallowed can abort the scan between steps.
    /// </summary>
    internal static void CheckCancellation(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }
}
