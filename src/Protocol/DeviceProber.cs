/*
 * Probes the HID paths of one transport to find which listed model answers and to read its battery
 * level. ProbeDevices holds a per-transport lock, splits a 3-second budget across the candidates
 * and opens each path in turn. ReadIdentityFromStream runs the handshake, passing one ProbeState
 * by reference through SendQueryReportForHwd, QuerySettings and IsExpectedIdentityEcho so that the
 * frame buffer, matched model and abort and close flags are shared. Each query drains stale input,
 * writes the command, then polls until the echo arrives, the deadline passes or a mismatched
 * identity sets abort. On the receiver, the identity is read before the status query and confirmed
 * again after it.
 */
using Core;
using DeviceProfiles;
using HidSharp;
using EasyBluetooth.Services;

namespace Protocol;

internal static class DeviceProber
{
    private const int QueryTimeoutMilliseconds = 3_000;
    private const int ReadTimeoutMilliseconds = 100;
    private const int CategoryReadTimeoutMilliseconds = 200;
    private const int ReportIntervalMilliseconds = 40;
    /// <summary>
    /// A drain that reads this many frames without a timeout throws rather than looping forever.
    /// </summary>
    private const int StaleReportLimit = 16;
    private const byte BatteryCapability = 0x55;
    private const byte SystemIdentityCommandByte = 0x0F;
    private const byte GetBatteryCommandByte = 0x04;

    public static ProbeResult ProbeDevices(
        IReadOnlyList<HidDevice> candidates,
        string transport,
        ushort productId,
        Func<long> clock,
        CancellationToken ct)
    {
        // The best partial result so far. A model match without a battery value is kept while
        // later candidates are tried.
        var lastKnown = default(ProbeResult);
        if (candidates.Count == 0)
        {
            return lastKnown;
        }

        var isReceiver = productId == DeviceCatalog2.ReceiverPid;
        ThrowIfStopped(ct);
        // The lock is held across every candidate until return, so probes on the same transport
        // never overlap.
        using var gate = KeyedLocks.AcquireLock(transport, ct);
        var deadline = clock() + QueryTimeoutMilliseconds;

        for (var i = 0; i < candidates.Count; i++)
        {
            ThrowIfStopped(ct);
            var now = clock();
            var remaining = deadline - now;
            // Each candidate gets an even share of the remaining time; 3000 ms left over 4
            // candidates gives each 750 ms. Once a share falls to 100 ms or less, the remaining
            // candidates are skipped.
            if (remaining / (candidates.Count - i) <= ReadTimeoutMilliseconds) break;
            var candidateDeadline = now + remaining / (candidates.Count - i);
            var candidate = candidates[i];
            var path = candidate.DevicePath;
            var label = $"candidate {transport}/0x{productId:X4}/{path}";
            try
            {
                // On the receiver, a path whose product string names a known device ends the whole
                // probe with an empty result.
                if (isReceiver && IsForeignPath(candidate, label))
                {
                    return default;
                }
                // The deadline is cut by one read timeout so that the last read can finish within
                // the candidate's share.
                CancelableHwdStep(candidateDeadline - ReadTimeoutMilliseconds, clock, ct);
                using var stream = candidate.Open();
                var result = ReadIdentityFromStream(
                    stream, isReceiver, productId, label, clock, candidateDeadline - ReadTimeoutMilliseconds, ct);
                // A battery value or a foreign identity is final. A model-only result is
                // remembered, and the loop moves on.
                if (result.Battery is not null || result.ForeignIdentity)
                {
                    return result;
                }
                if (result.Model is not null)
                {
                    lastKnown = result;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing path is logged and the next one is tried; cancellation still
                // propagates.
                Logger.Warning($"{label} identity query failed: HResult=0x{ex.HResult:X} {ex.Message}");
            }
        }
        return lastKnown;
    }

    private static bool IsForeignPath(HidDevice candidate, string label)
    {
        try
        {
            // If reading the product string fails, the path counts as not foreign and is still
            // probed.
            return KnownDevices.FindByProductName(candidate.GetProductName()) is not null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Debug($"{label} 在歸屬判斷前讀取 Product 字串失敗: HResult=0x{ex.HResult:X}");
            return false;
        }
    }

    /// <summary>
    /// Either cancellation or the pause gate stops a probe.
    /// </summary>
    internal static void ThrowIfStopped(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// The TimeoutException thrown here is caught by the general handlers, so it ends only the
    /// current candidate.
    /// </summary>
    private static void CancelableHwdStep(long deadline, Func<long> clock, CancellationToken ct)
    {
        ThrowIfStopped(ct);
        if (clock() >= deadline)
        {
            throw new TimeoutException("HWD step timeout");
        }
    }

    private static ProbeResult ReadIdentityFromStream(
        HidStream stream,
        bool isReceiver,
        ushort productId,
        string label,
        Func<long> clock,
        long deadline,
        CancellationToken ct)
    {
        var probe = new ProbeState
        {
            label = label,
            isReceiver = isReceiver,
            stream = stream,
            clock = clock,
            deadline = deadline,
            token = ct,
        };
        probe.expectedLength = DeviceCatalog2.ReportLength(probe.isReceiver);
        // Every read overwrites this one buffer, and each helper inspects the latest frame in it.
        probe.buffer = new byte[probe.expectedLength];
        // A direct device takes its model from its own product ID. The receiver starts with none
        // and learns it from the identity reply.
        probe.matchedModel = probe.isReceiver ? null : DeviceCatalog2.FindModel(DeviceCatalog2.VendorId, productId);

        try
        {
            CancelableHwdStep(deadline, clock, ct);

            var settingsQueried = false;
            if (probe.isReceiver)
            {
                // The receiver counts as identified only when the battery-query echo has no
                // identity marker in byte 8 and has the battery command byte in byte 14.
                if (!SendQueryReportForHwd(DeviceCatalog2.BatteryQueryCode, null, ref probe)
                    || probe.buffer[8] == SystemIdentityCommandByte
                    || probe.buffer[14] != GetBatteryCommandByte)
                {
                    return default;
                }

                probe.isIdentified = true;
                var (vendorId, modelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
                Logger.Debug(
                    $"{label} 收到已驗證的 BLE PID identity notification: hwdNotifyType=0x{vendorId:X4}, hwdRecommendedVendorId=0x{modelId:X4}, Buf[9]={probe.buffer[9]}");
                // A zero model with a zero or own vendor means the pair is not in this reply, so
                // the required settings query is sent and the pair is read again from its reply.
                if (modelId == 0 && (vendorId is 0 or DeviceCatalog2.VendorId))
                {
                    if (!QuerySettings(true, ref probe))
                    {
                        return ToLastKnown(ref probe);
                    }
                    settingsQueried = true;
                    (vendorId, modelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
                }
                probe.matchedModel = DeviceCatalog2.FindModel(vendorId, modelId);
                if (probe.matchedModel is null)
                {
                    // An unlisted pair yields no model, with ForeignIdentity set if the pair is
                    // still a known device.
                    return new ProbeResult(null, null, 0, DeviceCatalog2.IsKnownDevice(vendorId, modelId));
                }
            }

            // Here the settings query is optional. With no reply within 200 ms it still proceeds,
            // unless abort was set.
            if (!settingsQueried && !QuerySettings(false, ref probe))
            {
                return ToLastKnown(ref probe);
            }
            if (!SendQueryReportForHwd(DeviceCatalog2.StatusQueryCode, null, ref probe))
            {
                return ToLastKnown(ref probe);
            }
            // If the status reply carries the identity marker, settings and status are each
            // retried once.
            if (probe.isReceiver && probe.buffer[8] == SystemIdentityCommandByte)
            {
                if (!QuerySettings(false, ref probe)
                    || !SendQueryReportForHwd(DeviceCatalog2.StatusQueryCode, null, ref probe))
                {
                    return ToLastKnown(ref probe);
                }
            }
            // Battery is accepted only when byte 8 holds the capability value and byte 9 is 0-100.
            // Byte 10 is the charge flag.
            if (probe.buffer[8] != BatteryCapability || probe.buffer[9] > 100)
            {
                return ToLastKnown(ref probe);
            }

            var battery = probe.buffer[9];
            var chargeFlag = probe.buffer[10];

            if (probe.isReceiver)
            {
                // After the battery read, the receiver's identity is checked again. A different
                // model, null versus set included, discards the battery value.
                if (!SendQueryReportForHwd(DeviceCatalog2.BatteryQueryCode, null, ref probe)
                    || probe.buffer[8] == SystemIdentityCommandByte
                    || probe.buffer[14] != GetBatteryCommandByte)
                {
                    return ToLastKnown(ref probe);
                }
                var (confirmVendorId, confirmModelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
                if (confirmModelId == 0 && (confirmVendorId is 0 or DeviceCatalog2.VendorId))
                {
                    if (!QuerySettings(true, ref probe))
                    {
                        return ToLastKnown(ref probe);
                    }
                    (confirmVendorId, confirmModelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
                }
                if (DeviceCatalog2.FindModel(confirmVendorId, confirmModelId) != probe.matchedModel)
                {
                    return ToLastKnown(ref probe);
                }
            }

            Logger.Info($"{label} 收到 battery readback: Battery={battery}, ChargeFlag=0x{chargeFlag:X2}");
            return new ProbeResult(probe.matchedModel, battery, chargeFlag, false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Warning($"{label} identity query failed: HResult=0x{ex.HResult:X} {ex.Message}");
            return ToLastKnown(ref probe);
        }
        finally
        {
            // needsClose is set only once the settings command has been written, so only such a
            // device gets the close command. Close failures are only logged, so the returned
            // result stands.
            if (probe.needsClose)
            {
                try
                {
                    WriteWithDeadline(DeviceCatalog2.CloseCode, 100, ref probe);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"{label} 失敗後不會把成功識別為後台監控終止，只在內部記錄診斷: HResult=0x{ex.HResult:X} {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Validates a reply and reports whether it echoes command. After identification it also
    /// inspects identity and heartbeat frames, setting abort when they name another device.
    /// </summary>
    private static bool IsExpectedIdentityEcho(int read, byte command, ref ProbeState probe)
    {
        if (!DeviceCatalog2.IsValidResponse(probe.buffer.AsSpan(0, read), probe.expectedLength))
        {
            Logger.Debug($"{probe.label} rejected response frame: Length={read}, Expected=0x{command:X2}");
            return false;
        }

        var response = probe.buffer[2];
        // Only settings, close, heartbeat, status and battery-query echoes (0x10-0x12, 0x30, 0xD0)
        // are hex-logged.
        if (response is >= 16 and <= 18 or 48 or 208)
        {
            Logger.Debug(
                $"{probe.label} response frame: Length={read}, Command=0x{response:X2}, Hex={Convert.ToHexString(probe.buffer)}");
        }

        if (!probe.isIdentified)
        {
            return response == command;
        }

        if (response == DeviceCatalog2.BatteryQueryCode && probe.buffer[8] != SystemIdentityCommandByte)
        {
            var (vendorId, modelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
            if (probe.buffer[14] != GetBatteryCommandByte)
            {
                probe.abort = true;
            }
            else if (vendorId != 0 && modelId != 0)
            {
                // A differing pair aborts if a model was already matched or if the pair is
                // unlisted. Otherwise the new model is adopted, for example when matchedModel was
                // null and the pair is listed.
                if (!(vendorId == DeviceCatalog2.VendorId && modelId == probe.matchedModel?.Pid))
                {
                    var model = DeviceCatalog2.FindModel(vendorId, modelId);
                    probe.abort = probe.matchedModel is not null || model is null;
                    probe.matchedModel = model;
                    probe.hasForeignId = DeviceCatalog2.IsKnownDevice(vendorId, modelId);
                }
            }
        }
        else if (probe.matchedModel is not null
            && response == DeviceCatalog2.HeartbeatCode
            && probe.buffer[3] == 0
            && probe.buffer[4] == 0
            && probe.buffer[8] == BatteryCapability)
        {
            var (vendorId, modelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer, 11);
            if (vendorId != 0 && modelId != 0)
            {
                if (vendorId != DeviceCatalog2.VendorId || modelId != probe.matchedModel.Pid)
                {
                    probe.abort = true;
                }
            }
        }

        // The result ignores abort, which callers check separately.
        return response == command;
    }

    private static void WriteWithDeadline(byte command, int timeoutMilliseconds, ref ProbeState probe)
    {
        var report = DeviceCatalog2.BuildCommand(probe.isReceiver, command);
        probe.stream.WriteTimeout = timeoutMilliseconds;
        Logger.Info(
            $"{probe.label} direct Feature Report write: Length={report.Length}, Hex={Convert.ToHexString(report)}");
        // The close command skips the deadline check, so the finally block can still send it after
        // the budget has run out.
        if (command != DeviceCatalog2.CloseCode)
        {
            CancelableHwdStep(probe.deadline, probe.clock, probe.token);
            // The flag is set before the write, so close is attempted even if this write throws.
            if (command == DeviceCatalog2.SettingsFlag)
            {
                probe.needsClose = true;
            }
        }
        probe.stream.Write(report, 0, report.Length);
    }

    /// <summary>
    /// Returns true when the echo of command arrives, and false on the deadline, on the optional
    /// timeout or on abort.
    /// </summary>
    private static bool SendQueryReportForHwd(
        byte command, int? timeoutMilliseconds, ref ProbeState probe)
    {
        CancelableHwdStep(probe.deadline, probe.clock, probe.token);
        // A 1 ms timeout lets each drain read return almost at once when no input is waiting. The
        // first timeout marks the input as drained.
        probe.stream.ReadTimeout = 1;

        var readTimedOut = false;
        for (var requestChecked = 0; requestChecked < StaleReportLimit; requestChecked++)
        {
            CancelableHwdStep(probe.deadline, probe.clock, probe.token);
            try
            {
                IsExpectedIdentityEcho(ReadReport(ref probe), command, ref probe);
            }
            catch (TimeoutException)
            {
                readTimedOut = true;
                break;
            }
            if (probe.abort)
            {
                return false;
            }
        }
        if (!readTimedOut)
        {
            throw new IOException("handshake check request exhausted");
        }

        // The write may use whatever is left of the deadline, but never less than 1 ms.
        WriteWithDeadline(command, Math.Max(1, (int)(probe.deadline - probe.clock())), ref probe);

        // The optional timeout only narrows the wait; 200 ms with 1000 ms of deadline left waits
        // 200 ms.
        var waitDeadline = timeoutMilliseconds is not null
            ? Math.Min(probe.deadline, probe.clock() + timeoutMilliseconds.Value)
            : probe.deadline;

        for (; ; )
        {
            probe.token.ThrowIfCancellationRequested();
            var remaining = waitDeadline - probe.clock();
            if (remaining <= 0)
            {
                return false;
            }

            // Each read waits at most 40 ms, so cancellation and the deadline are rechecked at
            // that interval.
            probe.stream.ReadTimeout = (int)Math.Min(ReportIntervalMilliseconds, remaining);
            int read;
            try
            {
                read = ReadReport(ref probe);
            }
            catch (TimeoutException)
            {
                continue;
            }
            probe.token.ThrowIfCancellationRequested();
            // A frame that arrives after the deadline is ignored.
            if (probe.clock() >= waitDeadline)
            {
                return false;
            }

            var matched = IsExpectedIdentityEcho(read, command, ref probe);
            if (probe.abort)
            {
                return false;
            }
            if (matched)
            {
                return true;
            }
        }
    }

    private static int ReadReport(ref ProbeState probe)
    {
        var read = probe.stream.Read(probe.buffer, 0, probe.buffer.Length);
        // A zero-length read is not a TimeoutException, so it escapes the polling loops and ends
        // the candidate.
        if (read <= 0)
        {
            throw new EndOfStreamException();
        }
        return read;
    }

    /// <summary>
    /// Returns whether the handshake may continue. A required query waits until the full deadline,
    /// an optional one for up to 200 ms.
    /// </summary>
    private static bool QuerySettings(bool required, ref ProbeState probe)
    {
        int? timeout = required ? null : CategoryReadTimeoutMilliseconds;
        if (!SendQueryReportForHwd(DeviceCatalog2.SettingsFlag, timeout, ref probe))
        {
            // An optional query with no reply still succeeds unless abort was set.
            return !required && !probe.abort;
        }
        // A reply without the capability byte fails only a required query.
        if (probe.buffer[8] != BatteryCapability)
        {
            return !required;
        }
        var (vendorId, modelId) = DeviceCatalog2.ReadVendorAndProduct(probe.buffer);
        // The pair is compared only after identification, with a matched model and a nonzero pair.
        // A pair that maps to another model fails.
        return !probe.isIdentified
            || probe.matchedModel is null
            || vendorId == 0
            || modelId == 0
            || DeviceCatalog2.FindModel(vendorId, modelId) == probe.matchedModel;
    }

    /// <summary>
    /// Keeps any model found and the foreign flag, but drops the battery value.
    /// </summary>
    private static ProbeResult ToLastKnown(ref ProbeState probe) =>
        new ProbeResult(probe.matchedModel, null, 0, probe.hasForeignId);

    /// <summary>
    /// Always passed by ref, so every helper updates the same copy. A by-value copy would lose
    /// abort and matchedModel changes.
    /// </summary>
    private struct ProbeState
    {
        public byte[] buffer;
        public int expectedLength;
        public string label;
        public bool isIdentified;
        public bool abort;
        public DeviceModel2? matchedModel;
        public bool hasForeignId;
        public bool isReceiver;
        public HidStream stream;
        public Func<long> clock;
        public long deadline;
        public CancellationToken token;
        public bool needsClose;
    }
}
