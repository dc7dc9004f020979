/*
 * Scans device handles one by one for a battery reading, giving each an equal share of the time
 * left. Only handles in one catalog family are tried; those also in a second family use 20-byte
 * interrupt reports, the rest 520-byte feature reports. For each handle, ScanBattery asks first
 * for a model ID and then for the battery state. Exchange sends each request and polls until a
 * matching, plausible reply arrives. The first battery found is returned, and an unknown model ID
 * ends the scan with the contradiction flag.
 */
namespace App.Codecs;

using System;
using System.Linq;
using Core;
using EasyBluetooth.Services;
using global::Devices;

internal sealed class BatteryScanner(ITimeSource clock)
{
    private readonly ITimeSource timeSource = clock;

    internal DeviceReport ScanBattery(IReadOnlyList<PhysicalDevice> devices, long deadline, CancellationToken cancellationToken)
    {
        KeyBinding? model = null;
        // Counts handles not yet given a slot, including ones that are later skipped.
        int remaining = devices.Count;
        foreach (PhysicalDevice device in devices)
        {
            ThrowIfStopped(cancellationToken);
            if (timeSource.Milliseconds >= deadline)
            {
                break;
            }

            // The post-decrement divides by the handles still to go, this one included: 600 ms
            // left over 3 handles gives 200 ms. The slot is never less than 1 ms.
            long deviceDeadline = timeSource.Milliseconds + Math.Max(1L, (deadline - timeSource.Milliseconds) / remaining--);
            bool isNewProtocol = DeviceCatalog3.IsFamilyFour(device.VendorId, device.ProductId);
            if (!DeviceCatalog3.IsFamilyFive(device.VendorId, device.ProductId))
            {
                continue;
            }

            // The short protocol needs a 20-byte output report; the other needs a 520-byte input
            // report whose ID is then used for feature requests.
            DeviceRecord2? report = device.Reports.FirstOrDefault(r => r.Kind == (isNewProtocol ? DeviceKind.Output : DeviceKind.Input) && r.Length == (isNewProtocol ? 20 : 520));
            if (report is null)
            {
                continue;
            }
            // The short protocol also needs a 20-byte input report with the same ID; the other
            // only needs any input report.
            if (!device.Reports.Any(r => r.Kind == DeviceKind.Input && (!isNewProtocol || (r.Id == report.Id && r.Length == 20))))
            {
                continue;
            }

            try
            {
                ThrowIfStopped(cancellationToken);
                device.Open();
                byte[] request = isNewProtocol ? ReportBuilder.BuildStatusReport(report.Id) : ReportBuilder.BuildPollReport(report.Id);
                byte reportId = report.Id;
                bool useInterrupt = isNewProtocol;
                byte expectedCommand = isNewProtocol ? (byte)5 : (byte)0x82;
                byte[]? response = Exchange(device, request, useInterrupt, reportId, expectedCommand, deviceDeadline, cancellationToken);
                if (response is null)
                {
                    continue;
                }
                model = ReportBuilder.FindModelFromReport(response, isNewProtocol);
                // A model ID that passed Exchange's non-blank check but has no registry entry is
                // reported as a contradiction and stops the scan.
                if (model is null)
                {
                    return new DeviceReport(null, null, true);
                }
                ThrowIfStopped(cancellationToken);
                // If the model step used up the slot, no battery request is sent, and break ends
                // the whole scan, not just this handle.
                if (timeSource.Milliseconds >= deviceDeadline)
                {
                    break;
                }
                request = isNewProtocol ? ReportBuilder.BuildQueryReport(report.Id) : ReportBuilder.BuildInitReport(report.Id);
                response = Exchange(device, request, isNewProtocol, report.Id, isNewProtocol ? (byte)0x4A : (byte)0x87, deviceDeadline, cancellationToken);
                if (response is not null && ReportBuilder.TryParseBattery(response, report.Id, isNewProtocol, out BatteryState? battery))
                {
                    return new DeviceReport(model, battery, false);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Logger.Warn($"HIDバッテリー読取失敗 {device.Path}: 0x{ex.HResult:X8} {ex.Message}", "ConnectingBatteryReader.Read", "Core/Connecting/Battery", 48);
            }
        }
        // Returns the last model found even when no battery was read.
        return new DeviceReport(model, null, false);
    }

    /// <summary>
    /// Sends one request and polls until the deadline for a reply of the full expected length whose
    /// first two bytes are reportId and expectedCommand. Model replies (5 or 0x82) also need a
    /// six-byte ID that is neither all 0x00 nor all 0xFF; battery replies must parse through
    /// TryParseBattery. Returns null on timeout.
    /// </summary>
    private byte[]? Exchange(PhysicalDevice device, byte[] request, bool useInterrupt, byte reportId, byte expectedCommand, long deadline, CancellationToken cancellationToken)
    {
        ThrowIfStopped(cancellationToken);
        if (timeSource.Milliseconds >= deadline)
        {
            return null;
        }
        if (useInterrupt)
        {
            // Only the interrupt path drains stale input first; feature reports are fetched on
            // request.
            byte[] drain = new byte[20];
            for (int index = 0; index < 32 && timeSource.Milliseconds < deadline; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (device.ReadReport(drain, 1) <= 0)
                {
                    break;
                }
            }
            ThrowIfStopped(cancellationToken);
            if (timeSource.Milliseconds >= deadline)
            {
                return null;
            }
        }
        Logger.Info($"バッテリー {(useInterrupt ? "要求 IN0" : "要求 OUT0")} {device.Path} len={request.Length} hex={Convert.ToHexString(request)}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 70);
        if (useInterrupt)
        {
            device.WriteReport(request);
        }
        else
        {
            device.SendFeatureReport(request);
        }
        while (timeSource.Milliseconds < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] response = new byte[useInterrupt ? 20 : 520];
            int read;
            if (useInterrupt)
            {
                read = device.ReadReport(response, (int)Math.Min(100L, deadline - timeSource.Milliseconds));
            }
            else
            {
                // GetFeatureReport takes the report ID in the first buffer byte, and read is set
                // to the full buffer length because no count is returned.
                response[0] = reportId;
                device.GetFeatureReport(response);
                read = response.Length;
            }
            if (read == response.Length && ReportBuilder.IsExpectedReport(response, reportId, useInterrupt, expectedCommand))
            {
                Logger.Info($"バッテリー {(useInterrupt ? "入力 IN0" : "入力 OUT0")} {device.Path} len={read} hex={Convert.ToHexString(response)}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 87);
                if (expectedCommand is 5 or 130)
                {
                    Span<byte> modelId = response.AsSpan(useInterrupt ? 5 : 8, 6);
                    if (modelId.IndexOfAnyExcept((byte)0) >= 0 && modelId.IndexOfAnyExcept((byte)255) >= 0)
                    {
                        return response;
                    }
                }
                else if (ReportBuilder.TryParseBattery(response, reportId, useInterrupt, out _))
                {
                    return response;
                }
            }
            else if (read > 0)
            {
                Logger.Info($"バッテリー無関係 {device.Path} len={read}", "VendorBatteryReader.Read", "Core/Connecting/Battery", 98);
            }
            // Waits up to 10 ms between polls, less when the deadline is nearer.
            timeSource.Delay((int)Math.Min(10L, Math.Max(0L, deadline - timeSource.Milliseconds)), cancellationToken);
        }

        return null;
    }

    private static void ThrowIfStopped(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }
}
