/*
 * Asks a named-pipe server for the device list and turns every outcome except caller cancellation
 * into a DiscoveryResult instead of an exception. ScanAsync connects, sends one request frame,
 * then reads framed responses through ReadResponseAsync. It hands each payload to FrameCodec until
 * one parses, a non-retryable error arrives, or eight attempts are used. ReadResponseAsync
 * enforces the wire shape: an exact ASCII header line, a 4-byte little-endian length, then that
 * many payload bytes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Localization;
using Protocol;

namespace Devices;

internal sealed class DeviceScanner
{
    /// <summary>
    /// Connecting has its own 300 ms limit; when ConnectAsync runs out of time it throws
    /// TimeoutException, which becomes Failed with that exception's message.
    /// </summary>
    internal const int ConnectTimeoutMs = 300;
    /// <summary>
    /// One budget covers the write and every read attempt together; it is not reset for each
    /// attempt.
    /// </summary>
    internal const int IoTimeoutMs = 1000;
    private const int MaxAttempts = 8;

    public async Task<DiscoveryResult> ScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            using var pipe = new NamedPipeClientStream(StringTable.PipeServerName(), StringTable.PipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs, cancellationToken).ConfigureAwait(false);

            // Linked to the caller's token, so either the caller or the 1000 ms timer can cancel
            // the I/O; the first catch filter tells the two apart.
            using var ioCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            ioCts.CancelAfter(IoTimeoutMs);
            CancellationToken ioToken = ioCts.Token;

            byte[] request = FrameCodec.WrapFrame();
            // Checked again after connecting, so a pause that begins during the connect stops the
            // request before it is written.
            cancellationToken.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            await pipe.WriteAsync(request, ioToken).ConfigureAwait(false);
            await pipe.FlushAsync(ioToken).ConfigureAwait(false);

            string lastError = StringTable.NoResponseError();
            // The request is sent only once; a retryable error just makes the loop read the next
            // response from the same pipe, and after eight retryable errors the last one is
            // returned as Rejected.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                byte[] response = await ReadResponseAsync(pipe, ioToken).ConfigureAwait(false);
                if (FrameCodec.TryParseDeviceList(response, out IReadOnlyList<DeviceInfo> devices, out string error))
                {
                    return DiscoveryResult.Found(devices);
                }

                lastError = error;
                // An error that lacks the retryable prefix (ordinal match) ends the scan at once.
                if (!error.StartsWith(StringTable.RetryableErrorPrefix(), StringComparison.Ordinal))
                {
                    return DiscoveryResult.Rejected(error);
                }
            }

            return DiscoveryResult.Rejected(lastError);
        }
        catch (OperationCanceledException ex) when (ex is not PauseBlockedException && !cancellationToken.IsCancellationRequested)
        {
            return DiscoveryResult.Failed(StringTable.ConnectTimeoutError());
        }
        catch (TimeoutException ex)
        {
            return DiscoveryResult.Failed(ex.Message);
        }
        catch (IOException ex)
        {
            return DiscoveryResult.Failed(ex.GetType().Name + StringTable.ErrorSeparator() + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return DiscoveryResult.Failed(ex.GetType().Name + StringTable.ErrorSeparator() + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return DiscoveryResult.Failed(ex.GetType().Name + StringTable.ErrorSeparator() + ex.Message);
        }
    }

    /// <summary>
    /// Reads one frame from the stream. Example: length bytes 10 00 00 00 give 16, so exactly 16
    /// payload bytes are read; a length below 0 or above 1048576 throws InvalidDataException before
    /// anything is allocated.
    /// </summary>
    private static async Task<byte[]> ReadResponseAsync(Stream stream, CancellationToken cancellationToken)
    {
        var headerBytes = new List<byte>(32);
        var single = new byte[1];
        // Reading one byte at a time stops exactly at the newline, so no length or payload bytes
        // are consumed; 64 bytes without a newline fail the check below.
        while (headerBytes.Count < 64)
        {
            await stream.ReadExactlyAsync(single, cancellationToken).ConfigureAwait(false);
            headerBytes.Add(single[0]);
            if (single[0] == (byte)'\n')
            {
                break;
            }
        }

        if (headerBytes.Count == 0 || headerBytes[headerBytes.Count - 1] != (byte)'\n')
        {
            throw new InvalidDataException(StringTable.MissingHeaderLineError());
        }

        string header = Encoding.ASCII.GetString(headerBytes.ToArray());
        // The comparison includes the trailing newline and is ordinal, so any extra or different
        // character rejects the frame.
        if (!string.Equals(header, StringTable.ExpectedHeaderLine(), StringComparison.Ordinal))
        {
            throw new InvalidDataException(StringTable.UnexpectedHeaderPrefix() + header.TrimEnd());
        }

        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        if (length < 0 || length > 1048576)
        {
            throw new InvalidDataException($"{StringTable.InvalidPayloadLengthPrefix()}{length}");
        }

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }
}
