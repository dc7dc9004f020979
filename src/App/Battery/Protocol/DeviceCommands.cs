/*
 * Reads battery level and charging status from HID devices described by a device profile. The
 * transport of the built command picks the route: a serial-port lookup, feature reports exchanged
 * through a report channel using send and receive callbacks, or output and input report streams
 * opened directly. Each HID route sends the battery request, then retries reads until a response
 * parses, and sends a separate charging query only when that reading has no charging value.
 * ConnectionState carries the answering device paths, the rolling report sequence and the last
 * success flag from one call to the next, so known-good devices are tried first. Cancellation is
 * checked between steps and is always rethrown, while other failures are logged and turned into a
 * null result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DeviceProfiles;
using EasyBluetooth.Services;
using HidSharp;
using Localization;
using Microsoft.Win32.SafeHandles;

namespace App.Battery.Protocol
{
    internal static class DeviceCommands
    {
        /// <summary>
        /// Single helper for the cancellation checks placed between the send, wait and read steps
        /// below.
        /// </summary>
        private static void ThrowIfCancelled(CancellationToken cancelToken)
        {
            CancellationGuard.Check(cancelToken);
        }

        /// <summary>
        /// Builds the request with sequence number 1 and gives the channel the report id from
        /// request byte 0 and the request length; no response is read, and the result is the
        /// channel's own Send result.
        /// </summary>
        internal static bool SendRequestOnce(
            HidDevice device, DeviceProfile definition, ushort productId,
            int reportLength, HidReportChannel channel, CancellationToken cancelToken)
        {
            var command = PacketBuilder.Build(definition, productId, 1);
            return channel.Send(device, reportLength,
                command.Request[0], command.Request.Length, cancelToken);
        }

        internal static BatteryReading ExchangeWithAnyDevice(
            IReadOnlyList<HidDevice> devices, DeviceProfile definition,
            ushort productId, ConnectionState state, CancellationToken cancelToken, HidReportChannel channel, int? fixedSequence = null)
        {
            ThrowIfCancelled(cancelToken);
            // Sequence numbers cycle through 1..30 and never produce 0: a stored 0 gives 1, 5
            // gives 6, 30 gives 1. State is not updated here; it changes only after a device
            // answers.
            var nextSequence = (byte)(state.ReportSequence % 30 + 1);
            var command = PacketBuilder.Build(definition, productId, nextSequence);

            // The serial-port route ignores the HID device list and looks the reading up by the
            // cached status key.
            if (command.Transport == TransportKind.SerialPort)
                return SetupApi.QueryPort(state.CachedStatusKey, cancelToken);

            if (command.Transport == TransportKind.Feature)
            {
                // Extended-layout packets travel in 65-byte reports; other layouts use exactly the
                // request length.
                var reportLength = command.Layout == PacketLayout.Extended
                    ? 65 : command.Request.Length;
                // The lambda receives a device, a success flag, a payload length and send and
                // receive delegates from the channel, and returns null when no reading parsed. The
                // preferred path and last success flag from state are passed along with it.
                return channel.Exchange<BatteryReading>(
                    devices, fixedSequence, command.Request[0], reportLength,
                    cancelToken, (device, lastSucceeded, payloadLength, sendCallback, receiveCallback) =>
                    {
                        var packet = command;
                        // With a fixed sequence, state.ReportSequence advances and the packet is
                        // rebuilt on every call of the lambda. Without one, the prebuilt packet
                        // carrying nextSequence is used, and the state takes that value only after
                        // a reading parses.
                        if (fixedSequence.HasValue)
                        {
                            state.ReportSequence = (byte)(state.ReportSequence % 30 + 1);
                            packet = PacketBuilder.Build(definition, productId, state.ReportSequence);
                        }

                        var reading = ExchangeViaCallbacks(
                            definition, productId, packet, payloadLength, sendCallback, receiveCallback, cancelToken);
                        if (reading == null)
                            return null;

                        // The answering device becomes the active path. The primary path and the
                        // sequence are committed only in the non-fixed mode.
                        state.ActiveDevicePath = device.DevicePath;
                        if (!fixedSequence.HasValue)
                        {
                            state.PrimaryDevicePath = device.DevicePath;
                            state.ReportSequence = nextSequence;
                        }
                        state.LastSucceeded = lastSucceeded;

                        Logger.Info(
                            $"{StringTable.GetString4326()}{definition.Name}" +
                            $"{StringTable.GetString3904()}{productId.ToString(StringTable.GetString824())}" +
                            $"{StringTable.GetString4327()}{command.Layout}" +
                            $"{StringTable.GetString4336()}{(lastSucceeded ? StringTable.GetString4334() : StringTable.GetString4333())}" +
                            $"{StringTable.GetString3309()}{reading.Battery}");
                        return reading;
                    },
                    state.ActiveDevicePath,
                    state.LastSucceeded,
                    false);
            }

            // True sorts before false, so the last active device is tried first and the rest keep
            // their order. The full list is also passed so replies arriving on sibling interfaces
            // can be read.
            foreach (var candidate in devices
                .OrderByDescending(d => d.DevicePath == state.ActiveDevicePath))
            {
                ThrowIfCancelled(cancelToken);
                var reading = ExchangeViaStreams(devices, candidate, definition, productId, command, state, cancelToken);
                if (reading != null)
                {
                    // The sequence is committed only on success, so a failed round reuses the same
                    // number next time.
                    state.ReportSequence = nextSequence;
                    return reading;
                }
            }
            return null;
        }

        private static BatteryReading ExchangeViaCallbacks(
            DeviceProfile definition, ushort productId,
            CommandPacket command, int payloadLength,
            Action<byte[]> sendCallback, Action<byte[]> receiveCallback, CancellationToken cancelToken)
        {
            // A null reading, or one whose charging value is already known, is returned without a
            // second exchange.
            var reading = SendAndReceive(command);
            if (reading == null || reading.Charging.HasValue)
                return reading;

            try
            {
                ThrowIfCancelled(cancelToken);
                // The charging query's sequence comes from request byte 2 with the same wrap: 7
                // gives 8, 30 gives 1.
                var chargingReading = SendAndReceive(
                    PacketBuilder.BuildChargingQuery(definition, productId, (byte)(command.Request[2] % 30 + 1)));
                return reading with { Charging = chargingReading?.Charging };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A failed charging query is not fatal; the battery-only reading is still
                // returned.
                Logger.Debug(StringTable.GetString4320() + ex.Message);
                return reading;
            }

            BatteryReading SendAndReceive(CommandPacket packet)
            {
                // Non-extended requests are zero-padded to the channel's payload length; extended
                // requests keep their own length.
                var request = new byte[packet.Layout == PacketLayout.Extended
                    ? packet.Request.Length : payloadLength];
                packet.Request.CopyTo(request, 0);

                ThrowIfCancelled(cancelToken);
                sendCallback.Invoke(request);

                // Up to 4 read attempts, each after a 100 ms wait for extended packets or 50 ms
                // otherwise, for at most 400 or 200 ms of waiting. The wait ends early if the
                // token is cancelled.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    ThrowIfCancelled(cancelToken);
                    cancelToken.WaitHandle.WaitOne(
                        packet.Layout == PacketLayout.Extended
                            ? 100 : 50);

                    ThrowIfCancelled(cancelToken);
                    var response = new byte[payloadLength];
                    // Byte 0 of the receive buffer is preset to the request's report id before the
                    // receive callback fills it.
                    response[0] = packet.Request[0];
                    receiveCallback.Invoke(response);

                    ThrowIfCancelled(cancelToken);
                    Logger.Debug(
                        $"{StringTable.GetString4332()}{packet.Layout}" +
                        $"{StringTable.GetString3904()}{productId.ToString(StringTable.GetString824())}" +
                        $"{StringTable.GetString3261()}{Convert.ToHexString(response)}");

                    // Extended responses are parsed whole; others are cut to the request length,
                    // so padding beyond it is ignored.
                    var payload =
                        packet.Layout == PacketLayout.Extended
                            ? response
                            : response.AsSpan(0, packet.Request.Length)
                                .ToArray();
                    if (PacketBuilder.TryParse(
                            packet, payload, out var parsed))
                        return parsed;
                }
                return null;
            }
        }

        /// <summary>
        /// Writes the request to one device but listens on every device in the list that has a
        /// matching input report. The stream that answers first with a parsable reply becomes the
        /// primary path.
        /// </summary>
        private static BatteryReading ExchangeViaStreams(
            IReadOnlyList<HidDevice> devices,
            HidDevice device,
            DeviceProfile definition, ushort productId,
            CommandPacket command,
            ConnectionState state, CancellationToken cancelToken)
        {
            var openStreams = new List<(
                HidDevice Device, HidStream Stream,
                bool UsesReportId, int ReportLength)>();
            HidStream ownedStream = null;
            try
            {
                ThrowIfCancelled(cancelToken);
                var descriptor = device.GetReportDescriptor();
                var usesReportId = descriptor.ReportsUseID;
                // Without report ids a leading zero byte is prepended, so a 20-byte request
                // becomes a 21-byte report; with ids the first request byte already is the id.
                var reportLength =
                    command.Request.Length +
                    (usesReportId ? 0 : 1);
                // A device without an output report of this id and length is skipped before any
                // stream is opened.
                if (!descriptor.OutputReports.Any(report =>
                        report.ReportID == (usesReportId ? command.Request[0] : 0) &&
                        report.Length == reportLength))
                    return null;

                // The primary path is opened first, so its stream is polled first in each read
                // round.
                foreach (var candidate in devices
                    .OrderByDescending(d =>
                        d.DevicePath == state.PrimaryDevicePath))
                {
                    ThrowIfCancelled(cancelToken);
                    try
                    {
                        var candidateDescriptor = candidate.GetReportDescriptor();
                        int candidateLength = command.Request.Length + (candidateDescriptor.ReportsUseID ? 0 : 1);
                        if (!candidateDescriptor.InputReports.Any(report =>
                            report.ReportID == (candidateDescriptor.ReportsUseID ? command.Request[0] : 0) &&
                            report.Length == candidateLength))
                            continue;

                        var candidateStream = candidate.Open();
                        // These timeouts are defaults; each read later sets its own read timeout
                        // from the time left.
                        candidateStream.ReadTimeout = 100;
                        candidateStream.WriteTimeout = 1000;
                        openStreams.Add((candidate, candidateStream,
                            candidateDescriptor.ReportsUseID, candidateLength));
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        // A candidate that cannot be described or opened is logged and left out;
                        // the others are still used.
                        Logger.Debug(StringTable.GetString4323() + ex.Message);
                    }
                }

                if (openStreams.Count == 0)
                    return null;

                // The target's stream is reused if it was opened for input. A default tuple
                // carries a null stream, and then a separate write-only stream is opened and kept
                // in ownedStream so it gets disposed.
                var stream =
                    openStreams.FirstOrDefault(entry =>
                        entry.Device.DevicePath == device.DevicePath).Stream;
                if (stream == null)
                {
                    ThrowIfCancelled(cancelToken);
                    stream = ownedStream = device.Open();
                    stream.WriteTimeout = 1000;
                }
                // Set inside WriteAndReadResponse to whichever device's stream produced the parsed
                // reply, which may differ from the written device.
                string responseDevicePath = null;

                var reading = WriteAndReadResponse(command);
                if (reading == null)
                    return null;

                state.ActiveDevicePath = device.DevicePath;
                // The active path records where the request was written and the primary path where
                // the reply came from.
                state.PrimaryDevicePath = responseDevicePath;

                if (!reading.Charging.HasValue)
                {
                    try
                    {
                        ThrowIfCancelled(cancelToken);
                        // The sequence is the stored value plus 2 after the 30-wrap, one past the
                        // caller's nextSequence, which is not committed yet: 4 gives 6, 29 gives
                        // 31, 30 gives 2.
                        var chargingReading =
                            WriteAndReadResponse(
                                PacketBuilder.BuildChargingQuery(
                                    definition,
                                    productId,
                                    (byte)(state.ReportSequence % 30 + 2)));
                        reading = reading with { Charging = chargingReading?.Charging };
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        Logger.Debug(StringTable.GetString4325() + ex.Message);
                    }
                }

                Logger.Info(
                    $"{StringTable.GetString4326()}{definition.Name}" +
                    $"{StringTable.GetString3904()}{productId.ToString(StringTable.GetString824())}" +
                    $"{StringTable.GetString4327()}{command.Layout}" +
                    $"{StringTable.GetString4328()}{reading.Battery}");
                return reading;

                // Reads share one 1200 ms budget across all open streams, polled in turn. Each
                // read waits at most 100 ms, or the remaining time if that is shorter, and never
                // less than 1 ms.
                BatteryReading WriteAndReadResponse(CommandPacket packet)
                {
                    ThrowIfCancelled(cancelToken);
                    var request = new byte[reportLength];
                    packet.Request.CopyTo(request, usesReportId ? 0 : 1);
                    stream.Write(request);

                    var stopwatch = Stopwatch.StartNew();
                    var failedStreams = new HashSet<HidStream>();
                    while (stopwatch.ElapsedMilliseconds < 1200L)
                    {
                        foreach (var entry in openStreams)
                        {
                            ThrowIfCancelled(cancelToken);
                            int remaining = 1200 - (int)stopwatch.ElapsedMilliseconds;
                            // Gives up once time is spent or every stream has thrown a non-timeout
                            // error.
                            if (remaining <= 0 || failedStreams.Count == openStreams.Count)
                                return null;

                            if (failedStreams.Contains(entry.Stream))
                                continue;

                            try
                            {
                                entry.Stream.ReadTimeout = Math.Max(1, Math.Min(100, remaining));
                                var buffer = new byte[entry.ReportLength];
                                int read = entry.Stream.Read(buffer, 0, buffer.Length);
                                int offset = entry.UsesReportId ? 0 : 1;
                                // A read holding no more than the prepended id byte carries no
                                // payload, so the next stream is polled.
                                if (read <= offset)
                                    continue;

                                Logger.Debug(
                                    $"{StringTable.GetString10260()}{packet.Layout}" +
                                    $"{StringTable.GetString3904()}{productId.ToString(StringTable.GetString824())}" +
                                    $"{StringTable.GetString3261()}{Convert.ToHexString(buffer.AsSpan(0, read))}");
                                // The parser sees the reply without the prepended byte, aligned
                                // like the request.
                                if (!PacketBuilder.TryParse(packet, buffer.AsSpan(offset, read - offset), out var parsed))
                                    continue;

                                responseDevicePath = entry.Device.DevicePath;
                                return parsed;
                            }
                            catch (TimeoutException)
                            {
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException))
                            {
                                // A stream that threw anything other than a timeout or
                                // cancellation is not read again in this exchange.
                                failedStreams.Add(entry.Stream);
                                Logger.Debug(StringTable.GetString10261() + ex.Message);
                            }
                        }
                    }
                    return null;
                }
            }
            catch (Exception ex)
                when (!(ex is OperationCanceledException))
            {
                // Any other failure, such as reading the descriptor or writing, is logged with the
                // product id and device path and gives null.
                Logger.Debug(
                    $"{StringTable.GetString4329()}{productId.ToString(StringTable.GetString824())}" +
                    $"{StringTable.GetString2232()}{device.DevicePath}" +
                    $"{StringTable.GetString2232()}{ex.Message}");
                return null;
            }
            finally
            {
                // All streams opened here are disposed, on success, failure or cancellation alike.
                ownedStream?.Dispose();
                foreach (var entry in openStreams)
                    entry.Stream.Dispose();
            }
        }

        internal static string ReadStoredName(
            string devicePath, byte reportId, CancellationToken cancelToken)
        {
            try
            {
                ThrowIfCancelled(cancelToken);
                using SafeFileHandle handle = DeviceFileIo.Open(devicePath, true);

                // Fixed 91-byte request with the report id at byte 2 and constant bytes at 6, 8
                // and 89; all other bytes stay zero.
                var request = new byte[91];
                request[2] = reportId;
                request[6] = 22;
                request[8] = 0x82;
                request[89] = 0x94;
                ThrowIfCancelled(cancelToken);
                DeviceFileIo.Write(handle, request, true);
                // Short pause between write and read, ended early by cancellation.
                cancelToken.WaitHandle.WaitOne(20);

                ThrowIfCancelled(cancelToken);
                var response = new byte[91];
                DeviceFileIo.Read(handle, response, true);

                // The reply must carry the same report id and constants in bytes 1, 2, 6, 7 and 8;
                // otherwise no name is returned.
                if (response[1] != 2 || response[2] != reportId ||
                    response[7] != 0 || response[8] != 0x82 ||
                    response[6] != 22)
                    return null;

                // Bytes 9 through 30 are read as ASCII; trailing NUL, space and 0xFF padding is
                // trimmed before normalizing.
                var storedName = Encoding.ASCII
                    .GetString(response, 9, 22)
                    .TrimEnd('\0', ' ', '\u00FF');
                return BindingRegistry.NormalizeSerial(storedName);
            }
            catch (Exception ex)
                when (!(ex is OperationCanceledException))
            {
                // I/O or handle errors give null; cancellation still propagates.
                Logger.Debug(StringTable.GetString4330() + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Mutable state kept by the caller between exchanges and updated only when a device
        /// answers.
        /// </summary>
        internal sealed class ConnectionState
        {
            /// <summary>
            /// Device to open first in the stream route; set to the path whose stream replied, or
            /// to the answering device in non-fixed feature mode.
            /// </summary>
            public string PrimaryDevicePath;
            /// <summary>
            /// Device to try first in each route; set to the device the request was written to.
            /// </summary>
            public string ActiveDevicePath;
            /// <summary>
            /// Passed back to the channel with the preferred path on the next feature exchange.
            /// </summary>
            public bool LastSucceeded;
            /// <summary>
            /// Starts at 0, so the first request uses 1; afterwards it stays within 1..30.
            /// </summary>
            public byte ReportSequence;
            /// <summary>
            /// Key used only by the serial-port route.
            /// </summary>
            public string CachedStatusKey;
        }
    }
}
