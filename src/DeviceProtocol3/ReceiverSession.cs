using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Devices;

namespace DeviceProtocol3;

/// <summary>
/// The HID++ links of one receiver or device: the hidapi handles of its short (report 0x10, 7
/// bytes), long (0x11, 20) and very long (0x12, 64) reports, and the devices found behind them.
/// SendAsync writes a request and reads the links until a reply is accepted or the time is up;
/// one exchange runs at a time. The session owns its handles and closes them on Dispose.
/// </summary>
public sealed class ReceiverSession : IDisposable
{
    /// <summary>A write failed: the link is gone and the session should be dropped.</summary>
    public sealed class DeviceDisconnectedException(string message) : Exception(message);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string[] _disabledDevices;

    /// <summary>The retry and poll periods are kept for the caller's schedule; the session does not poll.</summary>
    public ReceiverSession(int retryTime, int pollPeriod, string[] disabledDevices)
    {
        _disabledDevices = disabledDevices;
    }

    internal nint DevShort { get; private set; }

    internal nint DevLong { get; private set; }

    internal nint DevVeryLong { get; private set; }

    /// <summary>A second very long link; nothing attaches one, so it stays zero.</summary>
    internal nint DevVeryLongAlt { get; private set; }

    internal Guid ContainerId { get; private set; }

    internal string? Path { get; private set; }

    internal string? PhysicalKey { get; private set; }

    internal ushort ProductId { get; private set; }

    internal CancellationToken Gpw5Cancellation { get; set; }

    internal Dictionary<ushort, HidppDevice> DeviceCollection { get; } = new();

    internal bool Disposed { get; private set; }

    /// <summary>True once a bind has asked every device slot of the link.</summary>
    internal bool IsBound { get; private set; }

    internal bool Gpw5ReadersAlive => !Disposed && DevShort != IntPtr.Zero && DevLong != IntPtr.Zero;

    internal void SetContainer(Guid containerId, string path)
    {
        ContainerId = containerId;
        Path = path;
    }

    internal void SetPhysicalKey(string physicalKey) => PhysicalKey = physicalKey;

    internal void SetProductId(ushort productId) => ProductId = productId;

    /// <summary>
    /// Takes a receiver's output (short) and input (long) handles; they may be one handle.
    /// </summary>
    internal void BindReceiver(nint output, nint input, bool outputShort, bool inputShort)
    {
        DevShort = output;
        DevLong = input;
    }

    internal Task AttachShortAsync(nint handle) => AttachAsync(() => DevShort = handle);

    internal Task AttachLongAsync(nint handle) => AttachAsync(() => DevLong = handle);

    internal Task AttachVeryLongAsync(nint handle) => AttachAsync(() => DevVeryLong = handle);

    private async Task AttachAsync(Action set)
    {
        set();
        if (DevShort != IntPtr.Zero)
        {
            await BindAsync().ConfigureAwait(false);
        }
    }

    internal void RemoveDevice(ushort deviceIdx) => DeviceCollection.Remove(deviceIdx);

    /// <summary>
    /// Asks each device slot (1-6 behind a receiver, 255 on a device's own link) for its device
    /// information feature (0x0003); a slot that has it is kept with its identifier (the serial
    /// number when function 2 gives one, else the unit id) and model id, any other slot is dropped.
    /// The name comes from the model table of ReportProtocol; the device name feature (0x0005) is
    /// not read, because its requests are not in the tree. Devices listed as disabled are skipped.
    /// </summary>
    internal async Task BindAsync()
    {
        CancellationToken cancellationToken = Gpw5Cancellation;
        IEnumerable<byte> slots = HidppDevice.IsReceiverPid(ProductId) ? Enumerable.Range(1, 6).Select(static slot => (byte)slot) : [byte.MaxValue];
        foreach (byte slot in slots)
        {
            HidppDevice device = DeviceCollection.GetValueOrDefault(slot) ?? new HidppDevice(this, slot, ProductId);
            byte infoIndex = await device.ResolveFeatureAsync(0x0003, cancellationToken).ConfigureAwait(false);
            if (infoIndex == 0)
            {
                DeviceCollection.Remove(slot);
                continue;
            }
            AdvertisementPayload info = await SendAsync(DevShort, new byte[] { 0x10, slot, infoIndex, 0x0A, 0, 0, 0 }, 100, false, cancellationToken, null).ConfigureAwait(false);
            if (info.Length < 19 || info[2] != infoIndex)
            {
                continue;
            }
            byte[] body = info.GetBody().ToArray();
            byte[] serial = (body[14] & 1) != 0
                ? ((byte[])await SendAsync(DevShort, new byte[] { 0x10, slot, infoIndex, 0x2A, 0, 0, 0 }, 100, false, cancellationToken, null).ConfigureAwait(false) ?? [])
                : [];
            string identifier = IdentifierFormatter.FormatIdentifier(body, serial.Length > 4 && serial[2] == infoIndex ? serial.AsSpan(4) : default);
            int modelId = (body[7] << 8) | body[8];
            device.ModelId = (ushort)modelId;
            device.Identifier = identifier;
            device.DeviceName ??= Array.Find(ReportProtocol.KnownDevices, known => known.Pid == modelId)?.Name;
            if (_disabledDevices.Contains(identifier, StringComparer.OrdinalIgnoreCase)
                || (device.DeviceName != null && _disabledDevices.Contains(device.DeviceName, StringComparer.OrdinalIgnoreCase)))
            {
                DeviceCollection.Remove(slot);
                continue;
            }
            DeviceCollection[slot] = device;
        }
        IsBound = true;
    }

    /// <summary>
    /// With no accept given, a reply counts when it carries the request's device index and either
    /// its feature index and function byte, or 255 at index 2 (the error reply). Without
    /// fireAndForget a timeout gives an empty payload; a failed write throws
    /// DeviceDisconnectedException.
    /// </summary>
    internal async Task<AdvertisementPayload> SendAsync(nint handle, AdvertisementPayload request, int timeoutMs, bool fireAndForget, CancellationToken cancellationToken, Func<byte[], bool>? accept)
    {
        byte[] frame = (byte[])request;
        accept ??= reply => reply.Length >= 4 && reply[1] == frame[1]
            && ((reply[2] == frame[2] && reply[3] == frame[3]) || reply[2] == byte.MaxValue);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Disposed, this);
            if (await ((HidDeviceHandle)handle).WriteAsync(frame).ConfigureAwait(false) < 0)
            {
                throw new DeviceDisconnectedException(PhysicalKey ?? Path ?? string.Empty);
            }
            if (fireAndForget)
            {
                return default;
            }
            var clock = Stopwatch.StartNew();
            byte[] buffer = new byte[64];
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (nint link in new HashSet<nint> { DevShort, DevLong, DevVeryLong })
                {
                    if (link == IntPtr.Zero)
                    {
                        continue;
                    }
                    int wait = (int)Math.Max(1, Math.Min(20, timeoutMs - clock.ElapsedMilliseconds));
                    int read = ((HidDeviceHandle)link).Write(buffer, buffer.Length, wait);
                    if (read > 0 && accept(buffer.AsSpan(0, read).ToArray()))
                    {
                        return buffer.AsSpan(0, read).ToArray();
                    }
                }
            }
            return default;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (Disposed)
        {
            return;
        }
        Disposed = true;
        // Two links may share one handle, so each handle is closed once.
        foreach (nint link in new HashSet<nint> { DevShort, DevLong, DevVeryLong })
        {
            if (link != IntPtr.Zero)
            {
                HidApi.Close(link);
            }
        }
        DevShort = DevLong = DevVeryLong = IntPtr.Zero;
        DeviceCollection.Clear();
    }
}

