using System;
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services.Providers;

namespace Devices2;

/// <summary>
/// A Streaming-family device sends its battery frames unasked: a background loop reads the input
/// reports of the exchange's interface and hands each parsed reading on. The stream owns the
/// device handle until it is disposed.
/// </summary>
internal sealed class HidReportStream(IHidDevice device, ReportExchange exchange, TimeProvider time,
    IBatteryProviderContext context, Action<IBatteryProviderContext, BatteryReading2> onReading) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private BatteryReading2? _last;
    private Task? _loop;

    /// <summary>The route key of the device (BatteryPoller.BuildDeviceKey).</summary>
    public string EndpointKey { get; } = BatteryPoller.BuildDeviceKey(device);

    public bool Running => _loop is { IsCompleted: false };

    /// <summary>When the last parsed frame came; MinValue before the first.</summary>
    public DateTimeOffset LastFrame { get; private set; } = DateTimeOffset.MinValue;

    public bool Owns(IHidDevice candidate) => ReferenceEquals(device, candidate);

    public void Start(CancellationToken cancellationToken)
    {
        ReportScanner.CheckCancellation(cancellationToken);
        CancellationToken token = _stop.Token;
        _loop = Task.Run(() => ReadLoop(token), token);
    }

    /// <summary>Hands the last reading on again, if there is one.</summary>
    public void Republish(IBatteryProviderContext target)
    {
        if (_last is BatteryReading2 reading)
        {
            onReading(target, reading);
        }
    }

    private void ReadLoop(CancellationToken token)
    {
        byte[] buffer = new byte[exchange.Receive.Length];
        try
        {
            while (!token.IsCancellationRequested)
            {
                int read = device.ReadReport(buffer, 250);
                if (read > 0 && read <= buffer.Length)
                {
                    Accept(buffer.AsSpan(0, read));
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            EasyBluetooth.Services.Logger.Warn($"Corsair stream at {device.Path} ended: {ex.Message}");
        }
    }

    /// <summary>Parses one input report; a report of another id or one that does not parse is skipped.</summary>
    internal bool Accept(ReadOnlySpan<byte> report)
    {
        int length = exchange.GetReceiveLength(report);
        if (length <= 0 || !ReportScanner.TryParseReport(DeviceFamilies.Streaming, report.Slice(exchange.ReceiveOffset, length), out int percent, out bool charging, out int raw))
        {
            return false;
        }

        DateTimeOffset now = time.GetUtcNow();
        var reading = new BatteryReading2(0, DeviceCatalog2.FindDevice(device.ProductId, device.VendorId), percent, charging, raw, now);
        _last = reading;
        LastFrame = now;
        onReading(context, reading);
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        device.Dispose();
    }
}
