/*
 * Runs a request/reply exchange with the headset over an RFCOMM transport. BoseProtocol defines
 * packets as a four-byte header (group, command, a byte whose low four bits give the message type,
 * payload length) plus payload. ReceiveBuffer cuts incoming bytes into whole frames. BoseSession
 * sends a one-time init request and then a battery request, serializing calls with a one-slot
 * semaphore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Localization;

namespace Devices2;

internal static class BoseProtocol
{
    public const string PluginIdentifier = "bose-bluetooth-plugin";
    public const string DeviceModelName = "BOSE QuietComfort 45";
    public static readonly Guid RfcommServiceUuid = new(StringTable.ServiceUuidText());
    public static byte[] InitRequest => [0, 1, 1, 0];
    public static byte[] BatteryRequest => [2, 2, 1, 0];

    /// <summary>
    /// Values must have exactly these runtime types; a boxed int with the same number fails the
    /// pattern.
    /// </summary>
    public static bool IsSupportedProductInfo(object? vendorIdSource, object? vendorId, object? productId)
    {
        return vendorIdSource is byte source
               && source == 2
               && vendorId is ushort vendor
               && vendor == 1447
               && productId is ushort product
               && product == 16441;
    }

    /// <summary>
    /// Length must equal four plus byte 3; e.g. [2,2,3,1,80] has length 5 = 4 + 1.
    /// </summary>
    public static bool HasHeader(byte[] packet, byte group, byte command)
        => packet.Length >= 4
           && packet.Length == 4 + packet[3]
           && packet[0] == group
           && packet[1] == command;

    public static bool TryParseBatteryLevel(byte[] data, out int level)
    {
        level = -1;
        // data[4] is read only after HasHeader and data[3] >= 1 guarantee five bytes, so the order
        // matters; [2,2,3,1,80] yields 80.
        if (!HasHeader(data, 2, 2) || (data[2] & 0x0F) != 3 || data[3] < 1 || data[4] > 100)
            return false;
        level = data[4];
        return true;
    }
}

internal sealed class ReceiveBuffer
{
    private readonly System.Collections.Generic.List<byte> _buffer = [];

    public void Clear() => _buffer.Clear();

    public void Append(byte[] bytes)
    {
        // Caps buffered data at 8 KiB; exceeding it throws, which inside a session disposes it.
        if (_buffer.Count + bytes.Length > 8 * 1024)
            throw new System.IO.InvalidDataException(StringTable.BufferOverflowMessage());
        _buffer.AddRange(bytes);
    }

    public bool TryReadFrame(out byte[] packet)
    {
        packet = [];
        if (_buffer.Count < 4)
            return false;
        // Byte 3 sets the frame size, so a frame spans 4 to 259 bytes; extra bytes stay buffered
        // for the next call.
        var length = 4 + _buffer[3];
        if (_buffer.Count < length)
            return false;
        packet = _buffer.GetRange(0, length).ToArray();
        _buffer.RemoveRange(0, length);
        return true;
    }
}

internal sealed class BoseSession : IDisposable
{
    private readonly BoseTransport _rfcomm;
    private readonly TimeSpan _timeout;
    private readonly ReceiveBuffer _parser = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _disposeCts = new();
    private int _disposed;
    private bool _initialized;

    public BoseSession(BoseTransport transport, TimeSpan? timeout = null)
    {
        _rfcomm = transport;
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    public async Task<int> GetBatteryLevelAsync(CancellationToken cancellationToken)
    {
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCts.Token);
        await _gate.WaitAsync(operationCts.Token);
        try
        {
            operationCts.Token.ThrowIfCancellationRequested();
            PauseGate.ThrowIfDisallowed();
            // Marked done only after the init reply succeeds, so a failed init is retried on the
            // next call.
            if (!_initialized)
            {
                await CommandAsync(BoseProtocol.InitRequest, operationCts.Token);
                _initialized = true;
            }

            PauseGate.ThrowIfDisallowed();
            var response = await CommandAsync(BoseProtocol.BatteryRequest, operationCts.Token);
            if (!BoseProtocol.TryParseBatteryLevel(response, out int level))
                throw new System.IO.InvalidDataException(StringTable.InvalidBatteryResponseMessage());

            return level;
        }
        catch (PauseBlockedException)
        {
            throw;
        }
        catch
        {
            Dispose();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<byte[]> CommandAsync(byte[] request, CancellationToken externalCancellationToken)
    {
        externalCancellationToken.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        using var operationCts = CancellationTokenSource.CreateLinkedTokenSource(externalCancellationToken);
        operationCts.CancelAfter(_timeout);

        // Drops leftover bytes so they are not taken as this request's reply.
        _parser.Clear();
        await _rfcomm.SendAsync(request, operationCts.Token);

        while (true)
        {
            operationCts.Token.ThrowIfCancellationRequested();
            while (_parser.TryReadFrame(out var candidate))
            {
                // Frames for other group/command pairs, and matching ones whose type is neither 3
                // nor 4, are skipped.
                if (!BoseProtocol.HasHeader(candidate, request[0], request[1]))
                    continue;

                var messageType = candidate[2] & 0x0F;
                if (messageType == 4)
                    throw new System.IO.InvalidDataException(StringTable.DeviceErrorMessage());
                if (messageType == 3)
                    return candidate;
            }

            var bytes = await _rfcomm.ReceiveAsync(operationCts.Token);
            operationCts.Token.ThrowIfCancellationRequested();
            // An empty read means the peer closed the link.
            if (bytes.Length == 0)
                throw new System.IO.EndOfStreamException(StringTable.ConnectionClosedMessage());
            _parser.Append(bytes);
        }
    }

    public void Dispose()
    {
        // Runs disposal once even under concurrent calls; the cancel aborts any call waiting on
        // the gate or on I/O.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _disposeCts.Cancel();
        _rfcomm.Dispose();
    }
}
