using System;
using System.Threading;

namespace App.Codecs;

/// <summary>Result of one battery read.</summary>
internal readonly record struct BatteryStatus2(DeviceModel2 Model, uint UnitId, int Percent, bool? Charging, bool Online);

/// <summary>Runs the identify → battery → device poll sequence over an <see cref="IOutputProvider"/> and caches the identified model.</summary>
internal sealed class BatteryReader
{
    /// <summary>The wired-connection flag the reader was constructed with.</summary>
    private bool _wired;
    
    /// <summary>The monotonic clock in milliseconds.</summary>
    private Func<long> _clockMs;
    
    /// <summary>The cached model from the last successful read.</summary>
    private DeviceModel2 _cachedModel;
    
    /// <summary>The cached unit id from the last successful read.</summary>
    private uint _cachedUnitId;
    
    /// <summary>The clock value after which the cached identity is no longer trusted (0 = no cache).</summary>
    private long _cacheExpiresMs;

    public BatteryReader(bool wired, Func<long> clockMs)
    {
        _wired = wired;
        _clockMs = clockMs;
    }

    /// <summary>Runs one poll sequence and returns its result; a failed step yields the default status.</summary>
    public BatteryStatus2 ReadStatus(IOutputProvider transport, Action notifyWatchdog, CancellationToken cancellationToken)
    {
        notifyWatchdog();
        // The cache is invalidated up front so an exception or failed step below never leaves a
        // stale identity marked valid.
        _cacheExpiresMs = 0;
        // One shared deadline covers every exchange in the sequence, so later steps get only the
        // time the earlier ones left.
        long deadline = _clockMs() + 3000;
        byte[]? idReply = Exchange(33, transport, notifyWatchdog, deadline, cancellationToken);
        if(idReply == null || !PacketCodec.TryParseResponse(idReply, 33, out uint firmwareId, out ushort productId))
            return default;

        if(_wired)
        {
            DeviceModel2? wiredModel = DeviceRegistry.FindCloudByFirmware(firmwareId, productId);
            if(wiredModel is null) return default;
            byte[]? lastSpeed = Exchange(32, transport, notifyWatchdog, deadline, cancellationToken);
            // A missing reply reads as unit id 0; bytes 28..32 are taken from a reply that
            // Exchange has already checked is full length.
            uint lastSpeederId = lastSpeed == null ? 0u : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(lastSpeed.AsSpan(28, 4));
            if(lastSpeederId == 0xFFFFFFFFu) lastSpeederId = 0u;
            // The wired path reports no level and unknown charging state, but always online.
            return new BatteryStatus2(wiredModel, lastSpeederId, -1, null, true);
        }

        if(!DeviceRegistry.IsCloudFirmwareVersion(firmwareId, productId))
            return default;

        byte[]? status = Exchange(32, transport, notifyWatchdog, deadline, cancellationToken);
        if(status == null || !PacketCodec.TryParseBattery(status, out int percent, out bool charging, out bool paired))
            return default;
        // When the headset is not paired the previous identity is returned as-is, and the cache
        // stays expired because it was cleared above.
        if(!paired) return new BatteryStatus2(_cachedModel, _cachedUnitId, -1, null, false);

        byte[]? power = Exchange(45, transport, notifyWatchdog, deadline, cancellationToken);
        if(power == null || !PacketCodec.TryParseDevice(power, out DeviceModel2? powerModel, out uint powerUnitId))
            return default;
        _cachedModel = powerModel;
        _cachedUnitId = powerUnitId;
        // Only this fully successful path re-arms the cache, for one minute from now.
        _cacheExpiresMs = _clockMs() + 60_000;
        return new BatteryStatus2(powerModel, powerUnitId, percent, charging, true);
    }

    /// <summary>Reads a battery report against the cached identity. Returns false when wired, when no identity is cached or the cache expired, or when the report is not a battery reply.</summary>
    public bool TryGetCached(byte[] report, out BatteryStatus2 result)
    {
        result = default;
        // An expiry of 0 always fails the comparison against a non-negative clock, so a cleared
        // cache is rejected.
        if(_wired || _cachedModel is null || _cacheExpiresMs <= _clockMs() || !PacketCodec.TryParseBattery(report, out int percent, out bool charging, out bool online)) return false;

        var model = _cachedModel;
        var unitId = _cachedUnitId;
        var shownPercent = online ? percent : -1;
        var shownCharging = online ? (bool?)charging : null;
        result = new BatteryStatus2(model, unitId, shownPercent, shownCharging, online);
        // An offline notification ends the cache, so the next report needs a full poll.
        if(!online) _cacheExpiresMs = 0;
        return true;
    }

    /// <summary>Sends one request built by <see cref="PacketCodec.BuildRequest(byte, bool, int)"/> and waits for the matching reply; returns <c>null</c> when the deadline passes first.</summary>
    private byte[]? Exchange(byte command, IOutputProvider transport, Action notifyWatchdog, long deadlineMs, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        notifyWatchdog();
        // Checked before sending so no request goes out once the shared deadline has passed.
        if(_clockMs() >= deadlineMs) return null;
        transport.Process(PacketCodec.BuildRequest(command, _wired, transport.OutputLength));
        while(_clockMs() < deadlineMs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Each wait is capped at 100 ms so cancellation is checked regularly; replies for
                // other commands are dropped and waiting continues.
                var reply = transport.Produce((int)Math.Min(100L, deadlineMs - _clockMs()));
                if(PacketCodec.IsResponseTo(reply, command))
                    return reply;
            }
            catch(TimeoutException)
            {
                // Timeouts are swallowed; retry until the matching reply arrives or the deadline passes.
            }
        }
        return null;
    }
}

/// <summary>A connected device identified by its path key and USB ids.</summary>
internal sealed record DeviceInfo(string PhysicalKey, ushort VendorId, ushort ProductId)
{
    /// <summary>True iff the vendor id is the cloud module's.</summary>
    public bool IsCloud => VendorId == PacketCodec.CloudVendorId;

    /// <summary>
    /// On the cloud vendor only product 36 is wired; on other vendors every product except 64096
    /// and 64101 counts as wired.
    /// </summary>
    public bool IsWired => IsCloud ? ProductId == PacketCodec.WiredProductId : (ProductId != 64096) && (ProductId != 64101);

    public string Role => IsCloud ? "wireless" : "wired";

    public string InitialId => (IsCloud ? "+vid" : "-vid") + PhysicalKey + (IsCloud ? "_cloud" : "_dongle");
}
