/*
 * Reports the battery level and charging state of supported USB HID devices to an IBatteryProvider
 * context, both on a plain scan and on each numbered battery round. RefreshAsync lets one run at a
 * time through a one-slot semaphore, lists HID interfaces, groups them by a resolved device key
 * and keeps one WeikavDevice per key in _States across calls. For each group still needing a
 * reading, TryReadBatteryReport writes a request on each suitable output interface and reads
 * replies from suitable input interfaces. It remembers which paths answered so they are tried
 * first next time.
 */
using Core;
using DeviceProtocol;
using EasyBluetooth.Services;
using EasyBluetooth.Services.Providers;
using HidSharp;
using Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UsbCapture;
using EasyBluetooth.Properties;

namespace HidBatteryProviders;

public sealed class HidBatteryProvider : IBatteryProvider
{
    /// <summary>
    /// Admits one refresh at a time, so two runs never touch _States or a device's remembered paths
    /// together.
    /// </summary>
    private readonly SemaphoreSlim _Slim = new(1, 1);
    /// <summary>
    /// Entries are keyed by device key, ignoring case, and live on between refreshes, so remembered
    /// input and output paths carry over.
    /// </summary>
    private readonly Dictionary<string, WeikavDevice> _States = new(StringComparer.OrdinalIgnoreCase);

    public string Name => Strings.EasyBluetooth_HIDReportBatteryProvider_;

    /// <summary>
    /// A scan passes no round, so no round notification is sent for any device.
    /// </summary>
    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => RefreshAsync(context, default(int?), cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int batteryRound, CancellationToken cancellationToken)
        => RefreshAsync(context, batteryRound, cancellationToken);

    /// <summary>
    /// Either a cancelled token or a closed PauseGate throws, which ends the whole refresh and
    /// releases the semaphore.
    /// </summary>
    private static void ThrowIfCancelled(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
    }

    /// <summary>
    /// Any failure reading the product name, other than cancellation, counts as a non-match and
    /// does not stop the refresh.
    /// </summary>
    private static bool MatchesProductName(HidDevice device)
    {
        try
        {
            return WeikavProtocol.IsModelName(device.GetProductName());
        }
        catch (Exception _Error) when (_Error is not OperationCanceledException)
        {
            return false;
        }
    }

    private async Task RefreshAsync(IBatteryProviderContext context, int? batteryRound, CancellationToken cancellationToken)
    {
        ThrowIfCancelled(cancellationToken);
        // The token is checked again after the wait because it may fire while this call is queued
        // behind another refresh.
        await _Slim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            ThrowIfCancelled(cancellationToken);
            // Device GUIDs are fetched asynchronously first; the blocking HID enumeration and I/O
            // then run on a pool thread.
            var _DeviceGuids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
            await Task.Run(() =>
            {
                ThrowIfCancelled(cancellationToken);
                // Grouping puts several HID collections of one physical device under one key, so
                // each group shares a single state.
                var _Devices = DeviceList.Local.GetHidDevices()
                    .Where(_Device => WeikavProtocol.IsSupportedDevice(_Device.VendorID, _Device.ProductID))
                    .Where(_Device => DeviceScanner.IsUsbDevice(_Device))
                    .GroupBy(_Device => DeviceScanner.ResolveDeviceKey(_Device, _DeviceGuids), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                Logger.Write($"HID Report: discovered {_Devices.Count} candidates", nameof(Logger), nameof(Logger.Write), 124);
                // Holds every key seen in this scan and is handed to RemoveStaleDevices after the
                // loop.
                var _StaleDeviceIds = _Devices.Select(_Device => _Device.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var _DeviceGroup in _Devices)
                {
                    ThrowIfCancelled(cancellationToken);
                    if (!_States.TryGetValue(_DeviceGroup.Key, out var _State))
                        _States[_DeviceGroup.Key] = _State = new WeikavDevice(_DeviceGroup.Key, DeviceScanner.CombineKey(StringTable.tz(), _DeviceGroup.Key));
                    _State.RegisterDevice(context);
                    // Groups that need no reading for this round are skipped before any device is
                    // opened.
                    if (!_State.IsBatteryUnreported(context, batteryRound))
                        continue;
                    // No interface names a known model: the state is reset, and the round is still
                    // acknowledged for this Id.
                    if (!_DeviceGroup.Any(MatchesProductName))
                    {
                        _State.ResetDevice(context);
                        if (batteryRound.HasValue)
                            context.NotifyBatteryLevel(_State.Id, batteryRound.Value);
                        continue;
                    }
                    ThrowIfCancelled(cancellationToken);
                    // The reading packs the level in the low 8 bits and a charging flag in bit 8;
                    // for 0x15A the level is 0x5A (90) and charging is true.
                    if (TryReadBatteryReport(_DeviceGroup.ToList(), _State, cancellationToken, out var _Value))
                        _State.MarkVerified(context, _Value & 0xFF, (_Value & 0x100) != 0);
                    else
                    {
                        ThrowIfCancelled(cancellationToken);
                        _State.ResetDevice(context);
                    }
                    // The round is acknowledged after both a successful and a failed read.
                    if (batteryRound.HasValue)
                        context.NotifyBatteryLevel(_State.Id, batteryRound.Value);
                }

                ThrowIfCancelled(cancellationToken);
                // Runs only after every group has been handled, so it sees the full set of keys
                // present in this scan.
                WeikavDevice.RemoveStaleDevices(_States, _StaleDeviceIds, context);
            }, cancellationToken).ConfigureAwait(false);
        } finally {
            _Slim.Release();
        }
    }

    /// <summary>
    /// Returns true with a packed reading only when DeviceReader reports a match; reading stays -1
    /// before the search, and streams opened here are closed in the finally block.
    /// </summary>
    private static bool TryReadBatteryReport(List<HidDevice> devices, WeikavDevice state, CancellationToken cancellationToken, out int reading)
    {
        List<(HidDevice Device, HidStream Stream, byte[] Buffer, bool UseID)> _InputStreams = [];
        reading = -1;
        // Eight hex characters that tie together all log lines of one attempt.
        var _Attempt = Guid.NewGuid().ToString("N").Substring(0, 8);
        try
        {
            // Paths that answered last time; they are copied before any later success overwrites
            // them.
            var _InputPath = state.InputPath;
            var _OutputPath = state.OutputPath;
            List<(HidDevice Device, bool UseID)> _Outputs = [];
            foreach (var _Device in devices.Where(_Candidate => WeikavProtocol.MatchesDeviceName(_Candidate.DevicePath)))
            {
                ThrowIfCancelled(cancellationToken);
                try
                {
                    var _Tree = _Device.GetReportDescriptor();
                    var _InputLength = _Device.GetMaxInputReportLength();
                    var _OutputLength = _Device.GetMaxOutputReportLength();
                    // 64 when the descriptor uses report IDs, 65 when it does not. Input accepts a
                    // maximum length at least that size, while output must equal it exactly.
                    var _ReadLength = _Tree.ReportsUseID ? 64 : 65;
                    var _CanReadInput = _Tree.InputReports.Any(_Report => WeikavProtocol.IsExpectedReport(_Tree.ReportsUseID, _Report.ReportID, _Report.Length, true)) && _InputLength >= _ReadLength;
                    var _CanWriteOutput = _Tree.OutputReports.Any(_Report => WeikavProtocol.IsExpectedReport(_Tree.ReportsUseID, _Report.ReportID, _Report.Length, false)) && _OutputLength == _ReadLength;
                    Logger.Write($"HID Report {_Attempt}: inspected {state.Id}, device={_Device.DevicePath}, input={_InputLength}, output={_OutputLength}, feature={_Device.GetMaxFeatureReportLength()}, useID={_Tree.ReportsUseID}, readLength={_ReadLength}, read={_CanReadInput}, write={_CanWriteOutput}", nameof(Logger), nameof(Logger.Write), 51);
                    if (_CanWriteOutput)
                        _Outputs.Add((_Device, _Tree.ReportsUseID));
                    if (!_CanReadInput)
                        continue;
                    ThrowIfCancelled(cancellationToken);
                    // Input streams stay open for the whole search so replies can be read after
                    // the probes are written.
                    var _Stream = _Device.Open();
                    _InputStreams.Add((_Device, _Stream, new byte[_InputLength], _Tree.ReportsUseID));
                }
                catch (Exception _Error) when (_Error is not OperationCanceledException)
                {
                    // Ignore devices with unsupported report descriptors.
                    Logger.Warning($"HID Report {_Attempt}: failed to inspect {_Device.DevicePath}, code={_Error.HResult:X8}, message={_Error.Message}", nameof(Logger), nameof(Logger.Warning), 59);
                }
            }
            // Only logged; the search still runs with whatever lists it has.
            if (_InputStreams.Count is 0 || _Outputs.Count is 0)
                Logger.Write($"HID Report {_Attempt}: missing vendor endpoints for {state.Id}", nameof(Logger), nameof(Logger.Write), 62);
            // Sorting on a boolean puts the remembered path first; LINQ ordering is stable, so the
            // rest keep their order.
            _InputStreams = _InputStreams
                .OrderByDescending(_Stream => string.Equals(_Stream.Device.DevicePath, _InputPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            _Outputs = _Outputs
                .OrderByDescending(_Output => string.Equals(_Output.Device.DevicePath, _OutputPath, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Builds one probe per output interface in _Outputs order, which the write error
            // callback and _MatchedProbe index into.
            List<Action> _Probes = _Outputs.Select(_Output => (Action)(() =>
                {
                    ThrowIfCancelled(cancellationToken);
                    // FirstOrDefault on a tuple list gives a default tuple, whose Stream is null,
                    // when no input shares this path.
                    HidStream? _Stream = _InputStreams.FirstOrDefault(_Input => string.Equals(_Input.Device.DevicePath, _Output.Device.DevicePath, StringComparison.OrdinalIgnoreCase)).Stream;
                    HidStream? _OpenStream = null;
                    try
                    {
                        // Prefer an already open input stream instead of
                        // opening a second writable handle to the same HID collection.
                        if (_Stream is null)
                        {
                            ThrowIfCancelled(cancellationToken);
                            _Stream = _OpenStream = _Output.Device.Open();
                        }
                        // A one-second limit keeps a stalled write from blocking the search.
                        _Stream.WriteTimeout = 1000;
                        ThrowIfCancelled(cancellationToken);
                        var _Payload = WeikavProtocol.BuildRequest(_Output.UseID);
                        Logger.Write($"HID Report {_Attempt}: probing {state.Id}, useID={_Output.UseID}, payload={_Payload.Length}, device={_Output.Device.DevicePath}, payloadHex={Convert.ToHexString(_Payload)}", nameof(Logger), nameof(Logger.Write), 78);
                        _Stream.Write(_Payload, 0, _Payload.Length);
                    }
                    finally
                    {
                        // Only a handle opened here is disposed; a borrowed input stream stays
                        // open for reading.
                        _OpenStream?.Dispose();
                    }
                })).ToList();
            // Each candidate reads with the timeout DeviceReader supplies and returns a copy of
            // just the bytes read; indexes match _InputStreams.
            var _Candidates = _InputStreams.Select(_Input => new DeviceReader.ReadCandidate(_Input.UseID, _Timeout =>
                {
                    _Input.Stream.ReadTimeout = _Timeout;
                    var _Read = _Input.Stream.Read(_Input.Buffer, 0, _Input.Buffer.Length);
                    return _Input.Buffer.AsSpan(0, _Read).ToArray();
                })).ToList();
            // Supplies elapsed milliseconds to DeviceReader and to the failure log.
            var _SearchStopwatch = Stopwatch.StartNew();
            var _ResponsesCaptured = 0;
            var _Found = DeviceReader.TryReadDevice(
                _Probes,
                _Candidates,
                () => _SearchStopwatch.ElapsedMilliseconds,
                () => ThrowIfCancelled(cancellationToken),
                cancellationToken,
                (_IsWrite, _Index, _Error) =>
                {
                    // A Win32Exception logs its native error code; other errors log their HResult.
                    var _Code = _Error is Win32Exception _Native ? _Native.NativeErrorCode : _Error.HResult;
                    Logger.Warning($"HID Report {_Attempt}: {(_IsWrite ? "write" : "read")} failed for {state.Id}, device={(_IsWrite ? _Outputs[_Index].Device.DevicePath : _InputStreams[_Index].Device.DevicePath)}, code={_Code}, message={_Error.Message}", nameof(Logger), nameof(Logger.Warning), 93);
                },
                (_Index, _Buffer, _Reading, _Offset, _Source) =>
                {
                    // Counts captured responses for the log lines, including the final failure
                    // line.
                    _ = Interlocked.Increment(ref _ResponsesCaptured);
                    // Hex and the byte at offset + 25 are logged only for handshake replies, and
                    // the byte only when the buffer is long enough.
                    var _Value = WeikavProtocol.IsHandshakeReply(_Buffer, _InputStreams[_Index].UseID);
                    var _Hex = _Value ? Convert.ToHexString(_Buffer) : "n/a";
                    var _Battery = _Value && _Buffer.Length > _Offset + 25 ? _Buffer[_Offset + 25].ToString("D2") : "n/a";
                    Logger.Write($"HID Report {_Attempt}: captured {state.Id}, read={_ResponsesCaptured}, device={_InputStreams[_Index].Device.DevicePath}, payload={_Buffer.Length}, hex={_Hex}, offset={_Offset}, battery={_Battery}, value={(_Reading < 0 ? -1 : _Reading & 0xFF)}, charging={_Reading >= 0 && (_Reading & 0x100) != 0}, source={_Source}", nameof(Logger), nameof(Logger.Write), 100);
                },
                out var _MatchedProbe,
                out var _MatchedResponse,
                out reading);
            // Saving both matched paths makes the ordering above try them first on the next
            // attempt.
            if (_Found)
            {
                state.OutputPath = _Outputs[_MatchedProbe].Device.DevicePath;
                state.InputPath = _InputStreams[_MatchedResponse].Device.DevicePath;
            }
            else
                Logger.Write($"HID Report {_Attempt}: no valid response, wrote={_MatchedProbe >= 0}, captured={_ResponsesCaptured}, time={_SearchStopwatch.ElapsedMilliseconds}", nameof(Logger), nameof(Logger.Write), 103);
            return _Found;
        }
        finally
        {
            // Closes every input stream opened during inspection, whether the search succeeded,
            // failed or threw.
            foreach (var _Input in _InputStreams)
                _Input.Stream.Dispose();
        }
    }
}
