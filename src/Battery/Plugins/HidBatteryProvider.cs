namespace Battery.Plugins;
using DeviceScanner = UsbCapture.DeviceScanner;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Codecs;
using Core;
using EasyBluetooth.Services.Providers;
using HidSharp;
using UsbCapture;

/**
<summary>Battery provider</summary>
*/
internal sealed class HidBatteryProvider : IBatteryProvider
{
    private readonly SemaphoreSlim _pollSemaphore = new SemaphoreSlim(1, 1);

    private readonly Dictionary<string, BatteryDevice> _pollDevicesMapsCaches = new Dictionary<string, BatteryDevice>(StringComparer.OrdinalIgnoreCase);

    public string Name { get; } = "Generic";

    /**
    <summary>Task that polls for new available information</summary>
    <param name="context">Poll context</param>
    <param name="cancellationToken">Cancellation token</param>
    */
    public async Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
    {
        await this.PollAsync(context, null, cancellationToken).ConfigureAwait(false);
    }

    /**
    <summary>Task that polls for new available information</summary>
    <param name="context">Poll context</param>
    <param name="level">Value passed on to the context for every polled device</param>
    <param name="cancellationToken">Cancellation token</param>
    */
    public async Task ReportValueAsync(IBatteryProviderContext context, int level, CancellationToken cancellationToken)
    {
        await this.PollAsync(context, level, cancellationToken).ConfigureAwait(false);
    }

    /**
    <summary>Throw if the operation has been cancelled or polling is not allowed</summary>
    <param name="cancellationToken">Cancellation token</param>
    */
    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A paused gate is reported as an exception, so polling stops at the same points where
        // cancellation would stop it.
        PauseGate.ThrowIfDisallowed();
    }

    private async Task PollAsync(IBatteryProviderContext context, int? level, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);

        /**
        <summary>Waiting for another poll to finish?</summary>
        */
        await _pollSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Checked again after the wait, because cancellation or a pause may have happened
            // while queued.
            ThrowIfCancelled(cancellationToken);

            var productGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);

            /**
            <summary>Run the operation on a background thread.</summary>
            */
            await Task.Run(() => this.Refresh(context, level, productGuids, cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a failed or cancelled poll never blocks the next one.
            _pollSemaphore.Release();
        }
    }

    /**
    <summary>Poll all currently connected devices</summary>
    <param name="context">Poll context</param>
    <param name="level">Value passed on to the context for every polled device</param>
    <param name="productGuids">Product GUIDs used to build the device keys</param>
    <param name="cancellationToken">Cancellation token</param>
    */
    private void Refresh(IBatteryProviderContext context, int? level, Dictionary<string, Guid> productGuids, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);

        /**
        <summary>Get HID devices from the device list.</summary>
        */
        var hidDevices = DeviceList.Local.GetHidDevices();

        /**
        <summary>Filter out the devices that are not made by supported manufacturers.</summary>
        */
        hidDevices = hidDevices.Where(x => HyperXProtocol.IsHyperXId(x.VendorID, x.ProductID));

        hidDevices = hidDevices.Where(x => DeviceScanner.IsUsbDevice(x));

        /**
        <summary>Group devices by name.</summary>
        */
        var groups = hidDevices.GroupBy(x => DeviceScanner.ResolveDeviceKey(x, productGuids), StringComparer.OrdinalIgnoreCase).ToList();

        EasyBluetooth.Services.Logger.Info($"Found {groups.Count} grouped devices by name");

        /**
        <summary>Devices mapped by names</summary>
        */
        var names = groups.Select(x => x.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            ThrowIfCancelled(cancellationToken);

            // A device object is created once per key and reused across polls, so the remembered
            // input and output paths persist.
            if (!_pollDevicesMapsCaches.TryGetValue(group.Key, out var device))
            {
                _pollDevicesMapsCaches[group.Key] = device = new BatteryDevice(group.Key, DeviceScanner.CombineKey("Generic", group.Key));
            }

            // Publishing happens on every poll, even when no battery query is needed.
            device.PublishDevice(context);

            // When a level is passed in, it can force a poll and is sent to the context after the
            // poll outcome is reported.
            if (device.PollNeeded(context, level))
            {
                ThrowIfCancelled(cancellationToken);

                /**
                <summary>Pick a new pairing and if pair found, poll the data.</summary>
                */
                if (TryPickDevicesPair(group.ToList(), device, cancellationToken, out var sample))
                {
                    device.ReportBattery(context, sample);
                }
                else
                {
                    ThrowIfCancelled(cancellationToken);

                    /**
                    <summary>No available pairing found.</summary>
                    */
                    device.Disconnect(context);
                }

                if (level.HasValue)
                {
                    context.NotifyBatteryLevel(device.Id, level.Value);
                }
            }
        }

        ThrowIfCancelled(cancellationToken);

        /**
        <summary>Dispose all removed devices.</summary>
        */
        BatteryDevice.RemoveMissingDevices(_pollDevicesMapsCaches, names, context);
    }

    /**
    <summary>Pick a pair of input and output HID endpoints for a peripheral.</summary>
    <param name="devices">HID endpoints of the peripheral</param>
    <param name="device">Target peripheral</param>
    <param name="cancellationToken">Token that stops this operation</param>
    <param name="sample">Battery sample</param>
    <returns>True if selected endpoints were successful enough to query battery information</returns>
    */
    private static bool TryPickDevicesPair(List<HidDevice> devices, BatteryDevice device, CancellationToken cancellationToken, out BatteryReading2 sample)
    {
        /**
        <summary>Initialize output sample</summary>
        */
        sample = null;

        /**
        <summary>Generate a unique tag for this poll operation</summary>
        */
        var session = Guid.NewGuid().ToString()[0..8];

        /**
        <summary>Initialize lists</summary>
        */
        var inputStreams = new List<(HidDevice Device, HidStream Stream, byte[] ReadBuffer, bool UsesReportIDs)>();
        var outputCandidates = new List<(HidDevice Device, bool UsesReportIDs)>();

        try
        {
            /**
            <summary>Get report descriptors for all devices.</summary>
            */
            foreach (var hidDevice in devices.Where(p => HyperXProtocol.IsHyperXName(p.DevicePath)))
            {
                ThrowIfCancelled(cancellationToken);

                try
                {
                    /**
                    <summary>Device capabilities</summary>
                    */
                    var descriptor = hidDevice.GetReportDescriptor();
                    var inputLength = hidDevice.GetMaxInputReportLength();
                    var outputLength = hidDevice.GetMaxOutputReportLength();

                    /**
                    <summary>Required report length depending on whether report IDs are used.</summary>
                    */
                    var requiredLength = descriptor.ReportsUseID ? 64 : 65;

                    /**
                    <summary>Does the device have input reports?</summary>
                    */
                    var hasInput = descriptor.InputReports.Any(r => HyperXProtocol.IsFrameHeader(descriptor.ReportsUseID, r.ReportID, r.Length, false)) && inputLength >= requiredLength;

                    /**
                    <summary>Does the device have output reports?</summary>
                    */
                    var hasOutput = descriptor.OutputReports.Any(r => HyperXProtocol.IsFrameHeader(descriptor.ReportsUseID, r.ReportID, r.Length, true)) && outputLength == requiredLength;

                    /**
                    <summary>Log the device.</summary>
                    */
                    EasyBluetooth.Services.Logger.Info($"{session}: Device report descriptor for ({device.Id}): {hidDevice.DevicePath}, InputReport: {inputLength} bytes, OutputReport: {outputLength} bytes, FeatureReport: {hidDevice.GetMaxFeatureReportLength()} bytes " +
                        $"- UsesReportIDs: {descriptor.ReportsUseID}, Required length: {requiredLength} bytes, Input: {hasInput}, Output: {hasOutput}");

                    // Output candidates are recorded before the input check, so a write-only
                    // endpoint is kept even though it is skipped for reading.
                    if (hasOutput)
                    {
                        /**
                        <summary>Found capable output device.</summary>
                        */
                        outputCandidates.Add((hidDevice, descriptor.ReportsUseID));
                    }

                    if (!hasInput)
                    {
                        continue;
                    }

                    ThrowIfCancelled(cancellationToken);

                    /**
                    <summary>Found capable input device. Open it to read data.</summary>
                    */
                    var stream = Open(hidDevice, cancellationToken);

                    /**
                    <summary>Create a buffer for reading data.</summary>
                    */
                    inputStreams.Add((hidDevice, stream, new byte[inputLength], descriptor.ReportsUseID));
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    EasyBluetooth.Services.Logger.Error($"{session}: Failed to open or read a possible match: {hidDevice.DevicePath}: hr={error.HResult:X8}, {error.Message}");
                }
            }

            /**
            <summary>Prefer the paths that worked last time.</summary>
            */
            inputStreams = inputStreams.OrderByDescending(i => string.Equals(i.Device.DevicePath, device.InputPath, StringComparison.OrdinalIgnoreCase)).ToList();
            outputCandidates = outputCandidates.OrderByDescending(i => string.Equals(i.Device.DevicePath, device.OutputPath, StringComparison.OrdinalIgnoreCase)).ToList();

            /**
            <summary>Output reports</summary>
            */
            var outputs = outputCandidates.Select((output) => CreateOutputProcedure(output, device, session, cancellationToken, inputStreams)).ToList();

            /**
            <summary>Input reports</summary>
            */
            var inputs = inputStreams.Select(input => new SampleReader.ReadRequest(input.UsesReportIDs, (readTimeout) =>
            {
                // The caller passes the timeout for each read, so one stream can be read with
                // different waits during a single probe.
                input.Stream.ReadTimeout = readTimeout;
                var read = input.Stream.Read(input.ReadBuffer, 0, input.ReadBuffer.Length);
                // The copy detaches the returned bytes from the shared buffer, which the next read
                // on this stream overwrites.
                return input.ReadBuffer.AsSpan(0, read).ToArray();
            })).ToList();

            /**
            <summary>Parse input samples.</summary>
            */
            var stopwatch = Stopwatch.StartNew();
            var reportCount = 0;
            var success = SampleReader.TryReadSample(

                /**
                <summary>Report test procedures.</summary>
                */
                outputs,

                /**
                <summary>Input report layouts.</summary>
                */
                inputs,

                /**
                <summary>Device poll timer that has been running from the start.</summary>
                */
                () => stopwatch.ElapsedMilliseconds,

                /**
                <summary>Throw an exception if the parent operation has been cancelled.</summary>
                */
                () => ThrowIfCancelled(cancellationToken),

                cancellationToken,

                /**
                <summary>Handle errors that occur while sending or reading a report.</summary>
                */
                (isOutput, index, error) =>
                {
                    // Index refers to the output list when isOutput is true, otherwise to the
                    // input list.
                    EasyBluetooth.Services.Logger.Error($"{session}: Error while sending {(isOutput ? "out" : "in")}:  device={device.Id}, path={(isOutput ? outputCandidates[index].Device.DevicePath : inputStreams[index].Device.DevicePath)}, hr={(error is Win32Exception w32 ? w32.NativeErrorCode : error.HResult)}, error={error.Message}");
                },

                /**
                <summary>Log received samples.</summary>
                */
                (inputIndex, data, iteration, reportIdOffset, deviceLogName) =>
                {
                    reportCount++;

                    var isBatteryReport = HyperXProtocol.IsBatteryReport(data, inputStreams[inputIndex].UsesReportIDs);

                    /**
                    <summary>Hex string of the input data.</summary>
                    */
                    var output = isBatteryReport ? Convert.ToHexString(data) : "N/A";

                    /**
                    <summary>Parsed battery level.</summary>
                    */
                    var level = isBatteryReport && data.Length > reportIdOffset + 2 ? data[reportIdOffset + 2].ToString("F2") : "N/A";

                    EasyBluetooth.Services.Logger.Info($"{session}: Probing input device completed: {device.Id}, report {reportCount}, " +
                        $"device={inputStreams[inputIndex].Device.DevicePath}, length={data.Length}, data={output}, reportIdOffset={reportIdOffset}, byte2={level}, iteration={iteration}, byte3={(isBatteryReport && data.Length > reportIdOffset + 3 ? data[reportIdOffset + 3].ToString("F2") : "N/A")}, name={deviceLogName}");
                },
                out var outputIndex,
                out var inputIndex,
                out sample);

            // outputIndex and inputIndex index the sorted lists, so the remembered paths are the
            // ones that produced the sample.
            if (success)
            {
                /**
                <summary>Remember paths</summary>
                */
                device.OutputPath = outputCandidates[outputIndex].Device.DevicePath;
                device.InputPath = inputStreams[inputIndex].Device.DevicePath;
            }
            else
            {
                // Logs whether an output index was found, not the index itself.
                EasyBluetooth.Services.Logger.Info($"{session}: Failed to pick input/output devices: outputIndex={(outputIndex >= 0)}, attempts={reportCount}, elapsed={stopwatch.ElapsedMilliseconds}");
            }

            return success;
        }
        finally
        {
            /**
            <summary>Release input streams.</summary>
            */
            foreach (var input in inputStreams)
            {
                input.Stream.Dispose();
            }
        }
    }

    /**
    <summary>Open a HidStream to a device or throw if cancelled</summary>
    <param name="device">Device</param>
    <param name="cancellationToken">Cancellation token</param>
    <returns>HidStream</returns>
    */
    private static HidStream Open(HidDevice device, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        var configuration = new OpenConfiguration();
        // Interruptible lets a blocked read or write end when the stream is closed. Non-exclusive
        // access leaves the endpoint usable by other programs at the same time.
        configuration.SetOption(OpenOption.Interruptible, true);
        configuration.SetOption(OpenOption.Exclusive, false);
        return device.Open(configuration);
    }

    /**
    <summary>Create an output report test procedure from output</summary>
    <param name="output">Output device and whether its reports use report IDs.</param>
    <param name="device">Target peripheral</param>
    <param name="session">Unique identifier for this poll operation</param>
    <param name="cancellationToken">Token that stops this operation</param>
    <param name="inputStreams">Opened input streams. The bool indicates if reports use report ids.</param>
    <returns>Report test procedure</returns>
    */
    private static Action CreateOutputProcedure((HidDevice Device, bool UsesReportIDs) output, BatteryDevice device, string session, CancellationToken cancellationToken, List<(HidDevice Device, HidStream Stream, byte[] ReadBuffer, bool UsesReportIDs)> inputStreams)
    {
        return () =>
        {
            ThrowIfCancelled(cancellationToken);

            /**
            <summary>Find a suitable input stream for same device or open a new one.</summary>
            */
            HidStream openedStream = null;
            try
            {
                /**
                <summary>Try existing.</summary>
                */
                var stream = inputStreams.FirstOrDefault(i => string.Equals(i.Device.DevicePath, output.Device.DevicePath, StringComparison.OrdinalIgnoreCase)).Stream;

                /**
                <summary>Else open a new one.</summary>
                */
                if (stream == null)
                {
                    // Only a stream opened here is recorded in openedStream, so the finally block
                    // disposes it and never disposes a shared input stream.
                    stream = openedStream = Open(output.Device, cancellationToken);
                }

                /**
                <summary>Set timeout for writing.</summary>
                */
                stream.WriteTimeout = 1000;

                ThrowIfCancelled(cancellationToken);

                /**
                <summary>Prepare the data for sending.</summary>
                */
                var data = HyperXProtocol.BuildQueryReport(output.UsesReportIDs);

                EasyBluetooth.Services.Logger.Info($"{session}: Probing output device: {device.Id}, reportIds={output.UsesReportIDs}, length={data.Length}, device={output.Device.DevicePath}, data={Convert.ToHexString(data)}");

                /**
                <summary>Send report.</summary>
                */
                stream.Write(data, 0, data.Length);
            }
            finally
            {
                /**
                <summary>Release the new stream, if created to send the output report.</summary>
                */
                openedStream?.Dispose();
            }
        };
    }
}
