/*
 * Runs one scan pass over local USB HID devices that match the supported model table, keeping a
 * BatteryDevice2 per physical key and product id across passes. ScanAsync fetches container ids
 * asynchronously, then does all HID enumeration and blocking I/O on a thread-pool task. Each
 * device is registered on every pass, but its battery is read only when a round id is given and
 * the context cannot supply the level itself. The read path is chosen by model flags, and devices
 * absent from a pass are removed at its end.
 */
using System.Diagnostics;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using HidSharp.Reports;
using Localization;

namespace App.Aula;

internal sealed class DeviceScanner
{
    /// <summary>
    /// Keyed by physical key plus product id, ignoring case. Entries persist between passes so
    /// match state and ids survive, and are dropped only by the stale sweep in ScanAsync.
    /// </summary>
    private readonly Dictionary<string, BatteryDevice2> devices = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<string> PresentDeviceIds
    {
        get
        {
            // Returns a snapshot array, so later changes to the dictionary do not show through.
            return devices.Values.Select(static value => value.Id).ToArray();
        }
    }

    public async Task ScanAsync(IBatteryProviderContext context, int? roundId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        global::Core.PauseGate.ThrowIfDisallowed();
        // Maps device paths to container ids, and is passed to ResolveDeviceKey to build each
        // group's physical key.
        Dictionary<string, Guid> containerByPath = await global::UsbCapture.DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Cancellation and the pause gate are checked again inside the task before any HID work
        // starts.
        await Task.Run(delegate
        {
            cancellationToken.ThrowIfCancellationRequested();
            global::Core.PauseGate.ThrowIfDisallowed();
            // Grouping by physical key and product id puts every matching HID interface of one
            // connection into one group, which becomes the candidate list for the reads.
            var connectionGroups = (from v in DeviceList.Local.GetHidDevices()
                    where BatteryProtocol2.TryGetModel(v.VendorID, v.ProductID, out _)
                    where global::UsbCapture.DeviceScanner.IsUsbDevice(v)
                    select v)
                .GroupBy(v => (Physical: global::UsbCapture.DeviceScanner.ResolveDeviceKey(v, containerByPath), Pid: (ushort)v.ProductID))
                .ToArray();
            HashSet<string> currentKeys = new(StringComparer.OrdinalIgnoreCase);
            foreach (var connectionGroup in connectionGroups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                global::Core.PauseGate.ThrowIfDisallowed();
                // The filter above discarded the model, so it is looked up again. 8380 is the only
                // vendor id TryGetModel accepts, and the filter already required it.
                if (!BatteryProtocol2.TryGetModel(8380, connectionGroup.Key.Pid, out ControllerModel model))
                {
                    continue;
                }

                // Same key shape as the dictionary, so one physical key seen with two product ids
                // yields two devices.
                string deviceKey = connectionGroup.Key.Physical + StringTable.VN() + connectionGroup.Key.Pid.ToString(StringTable.hW());
                currentKeys.Add(deviceKey);
                if (!devices.TryGetValue(deviceKey, out BatteryDevice2 betopDevice))
                {
                    devices[deviceKey] = betopDevice = new BatteryDevice2(connectionGroup.Key.Physical, connectionGroup.Key.Pid, model);
                }

                // Registration and matching happen on every pass, including passes with no round
                // id.
                betopDevice.RegisterAndMatch(context);
                // With no round id, the pass only registers devices; if the context can update the
                // level itself, no HID traffic is sent.
                if (!roundId.HasValue || context.TryUpdateLevel(betopDevice.Id, roundId.Value))
                {
                    continue;
                }

                List<HidDevice> interfaces = connectionGroup.ToList();
                int batteryLevel;
                bool found;
                // Passive models are only listened to, AsuraDirect models get an explicit query,
                // and all others go through BatteryDiscovery.TryQueryBattery.
                if (model.Passive)
                {
                    found = TryReadPassiveBattery(interfaces, model, cancellationToken, out batteryLevel);
                }
                else if (model.AsuraDirect)
                {
                    found = TryReadDirectBattery(interfaces, model, cancellationToken, out batteryLevel);
                }
                else
                {
                    found = BatteryDiscovery.TryQueryBattery(interfaces, betopDevice.Physical, betopDevice.Id, false, cancellationToken, out batteryLevel);
                }
                if (found)
                {
                    // Marks the device reported, which stops further id resolution in
                    // RegisterAndMatch.
                    betopDevice.ReportBattery(context, batteryLevel);
                }
                else
                {
                    // If the pass was cancelled or paused during a failed read, this throws before
                    // the device is marked unavailable.
                    cancellationToken.ThrowIfCancellationRequested();
                    global::Core.PauseGate.ThrowIfDisallowed();
                    betopDevice.ReportUnavailable(context);
                }

                // roundId is known to be non-null here, because the null case continued above.
                context.NotifyBatteryLevel(betopDevice.Id, roundId.Value);
            }

            // Keys are copied to an array first because removing from a dictionary while
            // enumerating it throws. The sweep runs only if the loop finishes, so a cancelled or
            // paused pass removes nothing.
            string[] staleKeys = devices.Keys.Where((string key) => !currentKeys.Contains(key)).ToArray();
            for (int i = 0; i < staleKeys.Length; i++)
            {
                string key = staleKeys[i];
                context.RemoveDevice(devices[key].Id);
                devices.Remove(key);
            }
        }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <summary>
    /// Reads the passive receiver's battery from input report 4 (payload [0]=4 tag, [1]&amp;7 level index)
    /// without sending any HID traffic.
    /// </summary>
    private static bool TryReadPassiveBattery(List<HidDevice> candidates, ControllerModel model, CancellationToken cancellationToken, out int batteryLevel)
    {
        batteryLevel = -1;
        // All candidates share one 3000 ms budget measured from here.
        Stopwatch stopwatch = Stopwatch.StartNew();
        for (int i = 0; i < candidates.Count; i++)
        {
            HidDevice hidDevice = candidates[i];
            cancellationToken.ThrowIfCancellationRequested();
            global::Core.PauseGate.ThrowIfDisallowed();
            try
            {
                ReportDescriptor reportDescriptor = hidDevice.GetReportDescriptor();
                int maxInputReportLength = hidDevice.GetMaxInputReportLength();
                // Skips interfaces whose input reports are shorter than 24 bytes, that do not use
                // report ids, whose items lack usage 4278190082, or that declare no input report 4
                // of at least 24 bytes.
                if (maxInputReportLength < 24 || !reportDescriptor.ReportsUseID || !reportDescriptor.DeviceItems.Any(static item => item.Usages != null && item.Usages.GetAllValues().Contains(4278190082u)) || !reportDescriptor.InputReports.Any(static report => report.ReportID == 4 && report.Length >= 24))
                {
                    continue;
                }

                using HidStream hidStream = hidDevice.Open();
                byte[] buffer = new byte[maxInputReportLength];
                int remaining = (int)Math.Max(0L, 3000 - stopwatch.ElapsedMilliseconds);
                if (remaining == 0)
                {
                    return false;
                }

                // Each candidate listens for at most 500 ms, and less near the end of the budget.
                // At 2700 ms elapsed, remaining is 300, so the window ends at 3000.
                long windowEnd = stopwatch.ElapsedMilliseconds + Math.Min(remaining, 500);
                while (stopwatch.ElapsedMilliseconds < windowEnd)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reads wait in slices of 1 to 100 ms so cancellation is checked between them.
                    // A timeout just retries until the window ends.
                    hidStream.ReadTimeout = (int)Math.Max(1L, Math.Min(100L, windowEnd - stopwatch.ElapsedMilliseconds));
                    try
                    {
                        int count = hidStream.Read(buffer, 0, buffer.Length);
                        // Other reports fail the parse and reading continues. A zero-length read
                        // gives an empty span, which also fails.
                        if (BatteryProtocol2.TryParseBatteryLevel(buffer.AsSpan(0, count), model.ExcludePanel, out batteryLevel))
                        {
                            return true;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Errors other than cancellation are logged and the next candidate is tried.
                // OperationCanceledException propagates to ScanAsync.
                Logger.Warn(StringTable.Blq() + ex.Message, StringTable.BlR(), StringTable.Blr());
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the vendor battery query output report and waits for the input report that carries the level.
    /// </summary>
    private static bool TryReadDirectBattery(List<HidDevice> candidates, ControllerModel model, CancellationToken cancellationToken, out int batteryLevel)
    {
        batteryLevel = -1;
        Stopwatch stopwatch = Stopwatch.StartNew();
        for (int i = 0; i < candidates.Count; i++)
        {
            HidDevice hidDevice = candidates[i];
            cancellationToken.ThrowIfCancellationRequested();
            global::Core.PauseGate.ThrowIfDisallowed();
            try
            {
                int maxInputReportLength = hidDevice.GetMaxInputReportLength();
                // The input report must reach past BatteryIndex and the output report must fit the
                // 64-byte query. Skipped candidates still count in i, so their share passes to the
                // next one.
                if (maxInputReportLength <= model.BatteryIndex || hidDevice.GetMaxOutputReportLength() < 64)
                {
                    continue;
                }

                // Checked before opening, so no query is written once 3000 ms have passed.
                if (stopwatch.ElapsedMilliseconds >= 3000)
                {
                    return false;
                }

                using HidStream hidStream = hidDevice.Open();
                // A write that cannot finish within 250 ms throws and is handled by the outer
                // catch as a failed candidate.
                hidStream.WriteTimeout = 250;
                cancellationToken.ThrowIfCancellationRequested();
                global::Core.PauseGate.ThrowIfDisallowed();
                hidStream.Write(BatteryProtocol2.CreateBatteryQuery());
                byte[] buffer = new byte[maxInputReportLength];
                // Give each candidate its own share of the deadline so a dead one cannot starve the others.
                long windowEnd = 3000L * (i + 1) / candidates.Count;
                // windowEnd is an absolute elapsed time. With three candidates the windows end at
                // 1000, 2000 and 3000 ms, so a candidate that fails early leaves its unused time
                // to the next.
                while (stopwatch.ElapsedMilliseconds < windowEnd)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Read slices are capped at 250 ms and floored at 1 ms. Replies without the
                    // query header, or with a value over 100, are ignored and reading continues.
                    hidStream.ReadTimeout = (int)Math.Max(1L, Math.Min(250L, windowEnd - stopwatch.ElapsedMilliseconds));
                    try
                    {
                        int count = hidStream.Read(buffer, 0, buffer.Length);
                        if (BatteryProtocol2.TryReadBatteryByte(buffer.AsSpan(0, count), model.BatteryIndex, out batteryLevel))
                        {
                            return true;
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Non-cancellation errors are logged and the loop moves to the next candidate.
                // Cancellation still propagates.
                Logger.Warn(StringTable.BlS() + ex.Message, StringTable.Bls(), StringTable.Blr());
            }
        }

        return false;
    }
}
