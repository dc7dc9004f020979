/*
 * Sends one request report to a device and polls feature reports until a well-formed matching
 * reply arrives, then returns that reply's payload. Three entry points first validate the target
 * through the shared session object and then share one polling loop. The loop classifies each
 * packet as malformed, wrong address, wrong frame type or bad checksum, and keeps polling on a
 * 0x01 first byte. Any other first byte except 0x02 becomes a DeviceStatusException. Status and
 * info requests may re-send the request when complete 0x0F/0x03 frames keep arriving.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Battery.Protocol;
using Core;
using EasyBluetooth.Services;
using EasyBluetooth.Properties;

namespace DeviceProfiles;

public sealed class FrameExchanger
{
    /// <summary>
    /// Number of consecutive complete 0x0F/0x03 frames that triggers a re-send of the request.
    /// </summary>
    private const int MaxSilentRetries = 3;
    /// <summary>
    /// Maximum re-sends per exchange; after two, such frames are just polled past until the
    /// deadline.
    /// </summary>
    private const int MaxUiRetries = 2;

    /// <summary>
    /// Polling window per exchange, started after the first send; re-sends do not restart it.
    /// </summary>
    private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(3);

    private readonly DevicePowerMonitor _session;
    private readonly DeviceIdentity2 _target;
    private readonly DeviceConnection _transport;

    internal FrameExchanger(DevicePowerMonitor session, DeviceIdentity2 target, DeviceConnection transport)
    {
        _session = session;
        _target = target;
        _transport = transport;
    }

    /// <summary>
    /// Never re-sends and never checks the pause gate, so its timeouts always surface as a plain
    /// TimeoutException.
    /// </summary>
    public async Task<byte[]> SendAsync(
        byte control,
        byte op,
        byte[] data,
        CancellationToken ct,
        byte? slotLocation = null)
    {
        _session.ValidateDevice(_target);
        return await ExecuteAsync(control, op, data, ct, slotLocation, countTimeoutRetries: false, checkPauseGate: false).ConfigureAwait(false);
    }

    internal Task<byte[]> RequestStatusAsync(CancellationToken ct, bool checkPauseGate)
    {
        _session.ValidateDevice(_target);
        // Control 0x00, op 0xBF, with 80 zero data bytes; re-sends are allowed, and the pause gate
        // is checked only if the caller asks.
        return ExecuteAsync(0x00, 0xBF, new byte[80], ct, null, countTimeoutRetries: true, checkPauseGate: checkPauseGate);
    }

    internal Task<byte[]> RequestInfoAsync(CancellationToken ct, byte? slotLocation)
    {
        // Uses the skip-model validation, unlike the other two entry points; re-sends always check
        // the pause gate.
        _session.ValidateDeviceSkipModel(_target);
        return ExecuteAsync(0x07, 0x80, new byte[2], ct, slotLocation, countTimeoutRetries: true, checkPauseGate: true);
    }

    private async Task<byte[]> ExecuteAsync(
        byte control,
        byte op,
        byte[] data,
        CancellationToken ct,
        byte? slotLocation,
        bool countTimeoutRetries = false,
        bool checkPauseGate = false)
    {
        var request = _session.BuildReport(_target, control, op, data);
        // A slot location overwrites byte 1 of the built report, which is also the byte each
        // reply's address is compared against.
        if (slotLocation.HasValue)
        {
            request[1] = slotLocation.Value;
        }

        await DevicePowerMonitor.SendReportAsync(_transport, _target, request, Strings.BpMdSendReport, ct).ConfigureAwait(false);

        var stopwatch = Stopwatch.StartNew();
        var anomalyCount = 0;
        var silentRetries = 0;
        var malformedPackets = 0;
        var addressMismatches = 0;
        var frameTypeMismatches = 0;
        var checksumMismatches = 0;
        byte[]? lastPacket = null;
        var invalidRequestFrames = 0;
        var timeoutRetries = 0;

        while (stopwatch.Elapsed < ReceiveTimeout)
        {
            // The 12 ms delay before each poll allows at most about 250 polls in the three-second
            // window.
            await Task.Delay(12, ct).ConfigureAwait(false);
            var packet = await _transport.GetFeatureReportAsync(ct).ConfigureAwait(false);
            // Checked again after the read so that a packet arriving after cancellation is not
            // processed.
            ct.ThrowIfCancellationRequested();
            lastPacket = packet;

            string? anomaly = null;
            // Only the first failing check counts. The packet must be exactly 90 bytes, and its
            // length byte at index 5 must be at most 80 so the payload at offsets 8 to 87 fits.
            // Its last byte must be zero.
            if (packet.Length != 90 || packet[5] > 80 || packet[89] != 0)
            {
                malformedPackets++;
                anomaly = Strings.BpMdMalformedPacket;
            }
            else if (packet[1] != request[1])
            {
                addressMismatches++;
                anomaly = Strings.BpMdReaderAddressMismatch;
            }
            else if (packet[6] != control || packet[7] != op)
            {
                frameTypeMismatches++;
                anomaly = Strings.BpMdFrameTypeMismatch;
            }
            else if (!ReportFrame.VerifyChecksum(packet))
            {
                checksumMismatches++;
                anomaly = Strings.BpMdChecksumMismatch;
            }

            // Counts toward a re-send only if the frame failed the address or frame-type check,
            // carries 0x0F/0x03 at bytes 6–7 and has a valid checksum. Any other packet resets the
            // run to zero, so three must arrive in a row.
            var completeInvalidRequest = countTimeoutRetries &&
                (anomaly == Strings.BpMdReaderAddressMismatch || anomaly == Strings.BpMdFrameTypeMismatch) &&
                packet[6] == 0x0F &&
                packet[7] == 0x03 &&
                ReportFrame.VerifyChecksum(packet);
            invalidRequestFrames = completeInvalidRequest ? invalidRequestFrames + 1 : 0;

            if (anomaly is not null)
            {
                // Only the first anomaly per exchange is logged with a hex dump; later ones only
                // raise counters.
                if (anomalyCount++ == 0)
                {
                    Logger.Warn(
                        string.Format(
                            Strings.BpMdOperationWarning,
                            _target.PhysicalKey,
                            _target.Role,
                            anomaly,
                            Convert.ToHexString(packet)));
                }

                // Example: on the third frame in a row with no re-sends yet, the loop waits a
                // random 25–65 ms, then builds and sends a new report and resets the run.
                if (invalidRequestFrames >= MaxSilentRetries && timeoutRetries < MaxUiRetries)
                {
                    await Task.Delay(Random.Shared.Next(25, 66), ct).ConfigureAwait(false);
                    // Gives up instead of re-sending if the back-off pushed past the deadline.
                    if (stopwatch.Elapsed >= ReceiveTimeout)
                    {
                        break;
                    }

                    if (checkPauseGate)
                    {
                        PauseGate.ThrowIfDisallowed();
                    }

                    // The report is rebuilt, and the slot override is reapplied so the address
                    // check keeps matching.
                    request = _session.BuildReport(_target, control, op, data);
                    if (slotLocation.HasValue)
                    {
                        request[1] = slotLocation.Value;
                    }

                    await DevicePowerMonitor.SendReportAsync(_transport, _target, request, Strings.BpMdSendReport, ct).ConfigureAwait(false);
                    invalidRequestFrames = 0;
                    timeoutRetries++;
                    Logger.Info(string.Format(Strings.BpMdInvalidRequestRetryWarning, _target.PhysicalKey, control, op, request[1], timeoutRetries));
                }

                continue;
            }

            if (packet[0] == 0x01)
            {
                silentRetries++;
                continue;
            }

            Logger.Info(string.Format(Strings.BpMdFrameSummary, _target.PhysicalKey, _target.Role, stopwatch.ElapsedMilliseconds, anomalyCount, silentRetries, Convert.ToHexString(packet)));

            if (packet[0] != 0x02)
            {
                throw new DeviceStatusException(control, op, packet[0]);
            }

            // Returns the packet[5] payload bytes from offset 8, which the length check above
            // keeps in bounds.
            return packet.AsSpan(8, packet[5]).ToArray();
        }

        Logger.Warn(string.Format(Strings.BpMdTimeoutSummary, _target.PhysicalKey, _target.Role, request[1], control, op, anomalyCount, malformedPackets, addressMismatches, frameTypeMismatches, checksumMismatches, silentRetries, lastPacket == null ? Strings.BpMdNone : Convert.ToHexString(lastPacket)));
        var summary = string.Format(Strings.BpMdRequestTimedOut, control, op);
        // The subtype is thrown after any re-send or when polling ended on a run of three such
        // frames; only status and info requests can reach it.
        if (timeoutRetries > 0 || invalidRequestFrames >= MaxSilentRetries)
        {
            throw new ExchangeTimeoutException(summary);
        }

        throw new TimeoutException(summary);
    }
}
