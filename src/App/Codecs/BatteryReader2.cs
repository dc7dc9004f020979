/*
 * Reads a battery level from a list of device handles, classifying the whole list by the first
 * handle's vendor and product IDs into a direct-model path or a fallback path that first probes a
 * binding. Read sorts the handles into writable probe handles and readable input handles, then
 * opens and drains every input. It then tries each probe in turn with an equal share of the time
 * left. ReadDevice runs the request sequence on one probe, SendAndReceive writes a request and
 * polls all inputs for the matching reply, and WaitForGap keeps requests at least 60 ms after the
 * last input.
 */
namespace App.Codecs;

using System.Runtime.CompilerServices;
using Core;
using EasyBluetooth.Services;
using global::Devices;

/// <summary>
/// Holds only the time source, so every deadline is an absolute value on its millisecond clock.
/// </summary>
internal sealed class BatteryReader2(ITimeSource clock)
{
    private readonly ITimeSource timeSource = clock;

    /// <summary>
    /// Returns an empty report (no model, no battery, no contradiction) when the list is empty, the
    /// first handle matches neither catalog lookup, the required reports are absent, or no input
    /// could be opened. Otherwise it returns the first probe result that carries a battery or a
    /// contradiction, or else the last model seen.
    /// </summary>
    internal DeviceReport Read(IReadOnlyList<PhysicalDevice> devices, long deadline, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        if (devices.Count == 0)
        {
            return new DeviceReport(null, null, false);
        }

        PhysicalDevice first = devices[0];
        // hasFallback selects the probe-then-status path; a handle may match either lookup or
        // both.
        bool hasFallback = DeviceCatalog2.IsKnownDevice(first.VendorId, first.ProductId);
        KeyBinding? directModel = DeviceCatalog2.FindModel(first.VendorId, first.ProductId);
        if (!hasFallback && directModel == null)
        {
            return new DeviceReport(null, null, false);
        }

        // In fallback mode a probe handle must declare both output reports and an input handle may
        // declare either input report, but the check below then requires at least one input handle
        // for each of the two input reports.
        PhysicalDevice[] probeDevices = [.. devices.Where(d => HasReport(d, DeviceKind.Output, 179, 64) && (!hasFallback || HasReport(d, DeviceKind.Output, 181, 21)))];
        PhysicalDevice[] inputDevices = [.. devices.Where(d => HasReport(d, DeviceKind.Input, 180, 21) || (hasFallback && HasReport(d, DeviceKind.Input, 182, 18)))];
        if (probeDevices.Length == 0 || !inputDevices.Any(static d => HasReport(d, DeviceKind.Input, 180, 21)) ||
            hasFallback && !inputDevices.Any(static d => HasReport(d, DeviceKind.Input, 182, 18)))
        {
            return new DeviceReport(null, null, false);
        }

        // Inputs are opened and drained before any request is written, so reports queued earlier
        // are not taken as replies. An input that fails to open is logged and skipped rather than
        // ending the read.
        List<PhysicalDevice> armed = [];
        foreach (PhysicalDevice device in inputDevices)
        {
            try
            {
                ThrowIfStopped(cancellationToken);
                device.Open();
                DrainInput(device, deadline, cancellationToken);
                armed.Add(device);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                global::EasyBluetooth.Services.Logger.Warn($"起動ARM失敗 {device.Path}: 0x{ex.HResult:X8} {ex.Message}", "ConnectingBatteryReader.Read", "Core/Connecting/Battery", 37);
            }
        }

        if (armed.Count == 0)
        {
            return new DeviceReport(null, null, false);
        }

        KeyBinding? lastModel = null;
        // The loop also stops once the overall deadline passes, so later probes may never be
        // tried.
        for (int index = 0; index < probeDevices.Length && timeSource.Milliseconds < deadline; index++)
        {
            PhysicalDevice probe = probeDevices[index];
            try
            {
                ThrowIfStopped(cancellationToken);
                probe.Open();
                // Splits the time left evenly over this probe and the ones after it. With 900 ms
                // left and three probes, the first gets 300 ms; if it returns after 100 ms, the
                // second gets 400 ms of the 800 ms then left.
                long slotDeadline = timeSource.Milliseconds + ((deadline - timeSource.Milliseconds) / (probeDevices.Length - index));
                DeviceReport result = ReadDevice(probe, armed, hasFallback, directModel, slotDeadline, cancellationToken);
                if (result.Battery.HasValue || result.Contradiction)
                {
                    return result;
                }
                // Keeps the latest non-null model, so a model found on an earlier probe survives
                // later probes that report none.
                lastModel = result.Model ?? lastModel;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                global::EasyBluetooth.Services.Logger.Warn($"接続時読取失敗 {probe.Path}: 0x{ex.HResult:X8} {ex.Message}", "ConnectingBatteryReader.Read", "Core/Connecting/Battery", 56);
            }
        }
        return new DeviceReport(lastModel, null, false);
    }

    /// <summary>
    /// Makes up to two attempts in fallback mode and one otherwise. Each attempt runs the probe
    /// (fallback only), an extra query for one vendor and product pair, then the status request. A
    /// contradiction from the probe, or a changed binding signature after a rebind, returns at once
    /// with the contradiction flag set.
    /// </summary>
    private DeviceReport ReadDevice(PhysicalDevice device, IReadOnlyList<PhysicalDevice> inputs, bool hasFallback, KeyBinding? directModel, long deadline, CancellationToken cancellationToken)
    {
        KeyBinding? lastModel = null;
        for (int attempt = 0; attempt < (hasFallback ? 2 : 1) && timeSource.Milliseconds < deadline; attempt++)
        {
            // The first of two attempts gets half the remaining time so the retry still has some:
            // with 400 ms left, attempt 0 ends 200 ms from now and attempt 1 runs to the full
            // deadline.
            long attemptDeadline = hasFallback && attempt == 0 ? (timeSource.Milliseconds + ((deadline - timeSource.Milliseconds) / 2)) : deadline;
            // long.MinValue means no input has arrived yet, which makes WaitForGap return at once.
            long lastInput = long.MinValue;
            bool rebindSeen = false;
            BindingResult? binding = null;
            KeyBinding? model = directModel;
            if (hasFallback)
            {
                byte[]? probeResponse = SendAndReceive(device, inputs, DeviceCatalog2.CreateProbeFrame(), 182, 3, attemptDeadline, cancellationToken, ref lastInput, ref rebindSeen);
                if (probeResponse is null || !DeviceCatalog2.TryParseBinding(probeResponse, out BindingResult? probeBinding))
                {
                    // An unanswered or unparsable probe moves to the next attempt without sending
                    // the status request.
                    continue;
                }

                binding = probeBinding;
                if (probeBinding.Contradiction)
                {
                    return new DeviceReport(null, null, true);
                }
                model = probeBinding.Model;
                lastModel = model;
                if (!probeBinding.Connected)
                {
                    // A binding that parses but is not connected ends the read with its model and
                    // no battery, without a retry.
                    return new DeviceReport(model, null, false);
                }
                // Holds off until at least 60 ms have passed since the last input before the next
                // request.
                WaitForGap(lastInput, attemptDeadline, cancellationToken);
                if (device.VendorId == 13869 && device.ProductId == 65308)
                {
                    // Only this pair gets the extra query; its reply content is not used, only
                    // whether one arrived in time.
                    if (SendAndReceive(device, inputs, DeviceCatalog2.CreateQueryFrame(), 180, 4, attemptDeadline, cancellationToken, ref lastInput, ref rebindSeen) is null)
                    {
                        continue;
                    }
                    WaitForGap(lastInput, attemptDeadline, cancellationToken);
                }
            }
            byte[]? status = SendAndReceive(device, inputs, DeviceCatalog2.GetInitFrame(), 180, 6, attemptDeadline, cancellationToken, ref lastInput, ref rebindSeen);
            if (status is not null && DeviceCatalog2.TryParseStatus(status, out BatteryState? battery))
            {
                // If a report with 182 and 226 in its first two bytes arrived during the attempt,
                // the binding is probed again against the full deadline rather than the attempt's.
                // binding is non-null here because in fallback mode the status step is reached
                // only after a probe parsed.
                if (hasFallback && rebindSeen)
                {
                    WaitForGap(lastInput, deadline, cancellationToken);
                    byte[]? recheck = SendAndReceive(device, inputs, DeviceCatalog2.CreateProbeFrame(), 182, 3, deadline, cancellationToken, ref lastInput, ref rebindSeen);
                    if (recheck is null || !DeviceCatalog2.TryParseBinding(recheck, out BindingResult? recheckBinding))
                    {
                        // A failed recheck drops the battery value already parsed but keeps the
                        // model.
                        return new DeviceReport(model, null, false);
                    }
                    if (recheckBinding.Signature != binding!.Signature)
                    {
                        return new DeviceReport(recheckBinding.Model, null, true);
                    }
                }
                return new DeviceReport(model, battery, false);
            }
        }
        return new DeviceReport(lastModel, null, false);
    }

    /// <summary>
    /// Writes the request on device, then polls every input in turn until one returns a report
    /// whose first byte is reportId and second is subCommand. For subcommands 3 and 6 the report
    /// must also parse as a binding or a status. Returns a copy of that report, or null on timeout
    /// or once every input has thrown. lastInput and rebindSeen are updated for every report read,
    /// matching or not.
    /// </summary>
    private byte[]? SendAndReceive(PhysicalDevice device, IReadOnlyList<PhysicalDevice> inputs, byte[] request, byte reportId, byte subCommand, long deadline, CancellationToken cancellationToken, ref long lastInput, ref bool rebindSeen)
    {
        ThrowIfStopped(cancellationToken);
        if (timeSource.Milliseconds >= deadline)
        {
            return null;
        }

        Logger.Info($"応答 {device.Path} len={request.Length} hex={Convert.ToHexString(request)}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 119);
        device.WriteReport(request);

        // An input that throws once is skipped for the rest of this call; when all have failed the
        // method returns null instead of spinning until the deadline.
        HashSet<PhysicalDevice> failed = [];
        while (timeSource.Milliseconds < deadline)
        {
            foreach (PhysicalDevice input in inputs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (timeSource.Milliseconds >= deadline)
                {
                    break;
                }

                if (failed.Contains(input))
                {
                    continue;
                }

                // Sized to the largest input report the handle declares, or 65 bytes when it
                // declares none.
                byte[] buffer = new byte[input.Reports.Where(static r => r.Kind == DeviceKind.Input).Select(static r => r.Length).DefaultIfEmpty(65).Max()];
                int read;
                try
                {
                    // The timeout is the time left clamped to 1..15 ms, so one silent input holds
                    // up the others only briefly.
                    read = input.ReadReport(buffer, (int)Math.Min(15L, Math.Max(1L, deadline - timeSource.Milliseconds)));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed.Add(input);
                    Logger.Warn($"非ブロッキング受信失敗 {input.Path}: 0x{ex.HResult:X8} {ex.Message}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 139);
                    continue;
                }

                if (read <= 0)
                {
                    continue;
                }
                // Any non-empty read counts as input activity for WaitForGap, even when it is not
                // the reply being waited for.
                lastInput = timeSource.Milliseconds;
                Span<byte> data = buffer.AsSpan(0, read);
                if (data[0] == 180 || data[0] == 182)
                {
                    Logger.Info($"入力 {input.Path} len={read} hex={Convert.ToHexString(data)}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 146);
                }

                if (read >= 2 && data[0] == 182 && data[1] == 226)
                {
                    // The rebind marker is noted even while waiting for a different reply;
                    // ReadDevice checks it after a status parses.
                    rebindSeen = true;
                }

                if (read < 2 || data[0] != reportId || data[1] != subCommand ||
                    subCommand switch
                    {
                        3 => !DeviceCatalog2.TryParseBinding(data, out _),
                        6 => !DeviceCatalog2.TryParseStatus(data, out _),
                        _ => false,
                    })
                {
                    continue;
                }
                // Returns only the bytes read, so the array length equals read.
                return data.ToArray();
            }

            if (failed.Count == inputs.Count)
            {
                return null;
            }
        }
        Logger.Info($"{device.Path} 応答なし cid={reportId} sub={subCommand}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 161);
        return null;
    }

    /// <summary>
    /// Discards up to 32 queued input reports with 1 ms reads, stopping at the first empty read or
    /// at the deadline.
    /// </summary>
    private void DrainInput(PhysicalDevice device, long deadline, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[device.Reports.Where(static r => r.Kind == DeviceKind.Input).Select(static r => r.Length).DefaultIfEmpty(65).Max()];
        for (int index = 0; index < 32 && timeSource.Milliseconds < deadline; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (device.ReadReport(buffer, 1) <= 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Sleeps until 60 ms after lastInput, capped by the time left to deadline. If the last input
    /// came 25 ms ago with 100 ms left, it waits 35 ms; if it came 70 ms ago, it does not wait. The
    /// stop check still runs after a zero delay.
    /// </summary>
    private void WaitForGap(long lastInput, long deadline, CancellationToken cancellationToken)
    {
        if (lastInput == long.MinValue)
        {
            return;
        }
        int delay = (int)Math.Min(Math.Max(0L, deadline - timeSource.Milliseconds), Math.Max(0L, 60L - (timeSource.Milliseconds - lastInput)));
        if (delay > 0)
        {
            timeSource.Delay(delay, cancellationToken);
        }

        ThrowIfStopped(cancellationToken);
    }

    /// <summary>
    /// True when the handle declares a report of the given kind and ID that is at least minLength
    /// bytes long.
    /// </summary>
    private static bool HasReport(PhysicalDevice device, DeviceKind kind, byte id, int minLength) => device.Reports.Any(r => r.Kind == kind && r.Id == id && r.Length >= minLength);

    /// <summary>
    /// Called between device operations so a cancel or a PauseGate refusal stops the read before
    /// the next step.
    /// </summary>
    private static void ThrowIfStopped(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }
}
