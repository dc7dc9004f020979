/*
 * Reads a device's battery level, and for some dongles its model name, by sending short requests
 * over an open response session and polling replies until one passes a predicate or a shared
 * deadline ends. Read picks a routine from the endpoint's Family, and every routine goes through
 * Send and the deadline-based Capture, which use the same injected clock, deadline and
 * cancellation token. For the Unknown family, V2 first checks a status reply, then a pairing reply
 * for wireless endpoints, then an identity reply whose two 16-bit values resolve a model before
 * Identified asks for the battery. Each step gives up and returns an empty reading as soon as the
 * budget runs out.
 */
using System.Buffers.Binary;
using System.Text;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.Services;
using Localization;

namespace App.Aula;

internal readonly record struct BatteryLevel(int Percent, bool Charging)
{
    /// <summary>
    /// Builds the record's text through PrintMembers, so a level of 80 while charging prints as
    /// "BatteryLevel { Percent = 80, Charging = True }".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(nameof(BatteryLevel));
        sb.Append(" { ");
        if (PrintMembers(sb)) sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }
}

/// <summary>
/// ObservedIdentity is set only by the V2 path, once an identity reply has been received.
/// </summary>
internal readonly record struct DeviceReading(string? Model, BatteryLevel? Sample, bool ObservedIdentity = false);

internal sealed class BatteryReader
{
    private readonly IResponseSession _channel;
    private readonly DeviceIdentity2 _endpoint;
    private readonly long _deadline;
    private readonly Func<long> _clock;
    private readonly CancellationToken _token;
    private static readonly byte[] ModelMarker = Convert.FromHexString(StringTable.GetString6738());
    private static readonly byte[] BatteryMarker = Convert.FromHexString(StringTable.GetString6739());

    public BatteryReader(
        IResponseSession channel,
        DeviceIdentity2 endpoint,
        long deadline,
        Func<long> clock,
        CancellationToken token)
    {
        _channel = channel;
        _endpoint = endpoint;
        _deadline = deadline;
        _clock = clock;
        _token = token;
    }

    /// <summary>
    /// Milliseconds left before the shared deadline, clamped at zero, so a passed deadline reads as
    /// 0 and never as a negative value.
    /// </summary>
    private int Remaining => (int)Math.Max(0, _deadline - _clock());

    /// <summary>
    /// Send uses only Opcode, which becomes the first byte of every request for that family; any
    /// Family value outside the four listed throws.
    /// </summary>
    internal static (byte Opcode, int Request, int Reply) ProtocolFor(ChannelKind protocol) => protocol switch
    {
        ChannelKind.Unknown => (11, 3, 20),
        ChannelKind.Ready => (0, 33, 33),
        ChannelKind.Busy => (6, 12, 0),
        ChannelKind.Error => (0x55, 64, 4),
        _ => throw new ArgumentOutOfRangeException(StringTable.GetString6734()),
    };

    /// <summary>
    /// Any Family value outside the four listed gives an empty reading rather than throwing.
    /// </summary>
    internal DeviceReading Read() => _endpoint.Family switch
    {
        ChannelKind.Unknown => V2(),
        ChannelKind.Ready => new DeviceReading(_endpoint.Model, Feature()),
        ChannelKind.Busy => new DeviceReading(_endpoint.Model, Legacy()),
        ChannelKind.Error => new DeviceReading(_endpoint.Model, Headset()),
        _ => new DeviceReading(null, null),
    };

    private DeviceReading V2()
    {
        // The status reply's byte 4 must be 1 for a wireless endpoint and 2 for a wired one, or
        // the reading is empty.
        var type = (byte)(_endpoint.Wireless ? 1 : 2);
        if (!Send([196])
            || Capture(r => r.Length > 4 && r[1] == 196 && r[3] == 0,
                       Math.Min(_deadline, _clock() + 250)) is not { } status
            || status[4] != type)
            return default;
        if (_endpoint.Wireless
            && (!Send([208]) || Capture(r => r.Length >= 5 && r[1] == 208, out _) is not { } paired
                || paired[4] != 1))
            return default;
        if (!Send([160, 0])
            || Capture(r => r.Length > 7 && r[1] == 160 && r[3] == 0, out _) is not { } identity)
            return default;
        // Bytes 4–5 and 6–7 of the identity reply are read as little-endian numbers and looked up
        // as a vendor and product pair.
        var model = EndpointTable.ResolveModel(_endpoint,
            BinaryPrimitives.ReadUInt16LittleEndian(identity.AsSpan(4)),
            BinaryPrimitives.ReadUInt16LittleEndian(identity.AsSpan(6)));
        // The identity was received even though it resolved to no model, so the reading is still
        // flagged as observed.
        if (model is null) return new DeviceReading(null, null, true);
        // Exceptions other than cancellation are logged, and the model is kept without a battery
        // sample.
        try { return Identified(model); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Logger.Log(
                $"{StringTable.GetString6735()}{model}{StringTable.CachedText5615()}{e.HResult.ToString(StringTable.StringAt653())}{StringTable.StringAt1611()}{e.Message}",
                StringTable.GetString6736(), StringTable.GetString6737(), 69);
            return new DeviceReading(model, null, true);
        }
    }

    private DeviceReading Identified(string model)
    {
        if (!Send([129, 0])) return new DeviceReading(model, null, true);
        BatteryLevel? sample = null;
        // A reply with service 128 and byte 3 equal to 4 only records an interim sample, where
        // byte 5 equal to 1 forces 100%. Capture stops on the 129 snapshot, which then takes
        // priority, with byte 18 as the percent and byte 17 as the charging flag.
        var snapshot = Capture(r =>
        {
            if (r.Length >= 7 && r[1] == 128 && r[3] == 4 && r[4] <= 100)
                sample = new BatteryLevel(r[5] == 1 ? 100 : r[4], r[6] == 1);
            return r.Length > 19 && r[1] == 129 && r[3] == 0 && r[18] <= 100;
        }, out var failed);
        return failed ? new DeviceReading(model, null, true)
            : new DeviceReading(model, snapshot is null ? sample : new BatteryLevel(snapshot[18], snapshot[17] == 1), true);
    }

    /// <summary>
    /// On a wireless endpoint, a reply with service 128 and byte 3 equal to 6 ends the wait early,
    /// sets failed and returns null, whatever accept would say.
    /// </summary>
    private byte[]? Capture(Func<byte[], bool> accept, out bool failed)
    {
        var sawBlank = false;
        var response = Capture(r =>
        {
            if (sawBlank = _endpoint.Wireless && r.Length >= 5 && r[1] == 128 && r[3] == 6)
                return true;
            return accept(r);
        }, _deadline);
        failed = sawBlank;
        return sawBlank ? null : response;
    }

    private static bool Blank(byte[] response, byte service, int status) =>
        response.Length > status && response[1] == service && response[3] == 0;

    private BatteryLevel? Feature()
    {
        if (!Send(ModelMarker)) return null;
        var snapshot = Capture(r => r.Length >= 33 && r[1] == 81 && r[2] == 22 && r[3] == 0
                                    && r[6] > 0 && r[9] <= 100,
                               _deadline);
        // Byte 9 is the percent, and byte 10 equal to 1 or 2 counts as charging.
        return snapshot is null ? null : new BatteryLevel(snapshot[9], snapshot[10] is 1 or 2);
    }

    private BatteryLevel? Legacy()
    {
        // Up to five tries, each of them waiting 50 ms, sending, then waiting 80 ms before reading
        // feature report 6. The loop stops early if a wait or send runs out of budget.
        for (var attempt = 0; attempt < 5 && Wait(50) && Send(BatteryMarker) && Wait(80); attempt++)
        {
            var response = _channel.ReadFeature(6);
            _token.ThrowIfCancellationRequested();
            if (Remaining == 0) break;
            // Byte 10 holds the percent in its low 7 bits and charging in its high bit, so 0xD5
            // gives 85% while charging.
            if (response.Length >= 12 && response[3] == 0x81 && response[5] == 0
                && response[8] != 0 && (response[10] & 0x7F) <= 100)
                return new BatteryLevel(response[10] & 0x7F, (response[10] & 0x80) != 0);
        }

        return null;
    }

    private BatteryLevel? Headset()
    {
        if (!Send([101])) return null;
        // Waits at most 2.5 s, or less if the deadline is sooner. Byte 3 equal to 3 or 4 counts as
        // charging.
        var response = Capture(r => r.Length >= 4 && r[1] == 101 && r[2] <= 100,
                               Math.Min(_deadline, _clock() + 2500));
        return response is null ? null : new BatteryLevel(response[2], response[3] is 3 or 4);
    }

    private bool Send(params byte[] payload)
    {
        _token.ThrowIfCancellationRequested();
        PauseGate.ThrowIfDisallowed();
        var budget = Remaining;
        // Returns false rather than sending once no time is left. The payload must fit in
        // RequestLength minus one bytes, or CopyTo throws.
        if (budget == 0) return false;

        var raw = new byte[_channel.RequestLength];
        raw[0] = ProtocolFor(_endpoint.Family).Opcode;
        payload.CopyTo(raw, 1);
        _channel.SendChunk(raw, Math.Min(budget, 250));
        return true;
    }

    /// <summary>
    /// Polls in slices of at most 50 ms. A reply that arrives after the deadline is dropped without
    /// being tested.
    /// </summary>
    private byte[]? Capture(Func<byte[], bool> accept, long deadline)
    {
        while (_clock() < deadline)
        {
            _token.ThrowIfCancellationRequested();
            var budget = (int)Math.Max(0, deadline - _clock());
            if (budget == 0) break;
            var response = _channel.ReceiveChunk(Math.Min(50, budget));
            _token.ThrowIfCancellationRequested();
            if (_clock() > deadline) break;
            if (accept(response)) return response;
        }

        return null;
    }

    private bool Wait(int delay)
    {
        _token.ThrowIfCancellationRequested();
        // Refuses a delay that would use up the rest of the budget. WaitOne returns true only when
        // the token is cancelled, and that cancellation is then raised.
        if (Remaining <= delay) return false;
        if (_token.WaitHandle.WaitOne(delay)) _token.ThrowIfCancellationRequested();
        return Remaining > 0;
    }
}

/// <summary>
/// Open takes a cancellation token and may return null instead of a session.
/// </summary>
internal sealed record DeviceHandle(
    string Physical,
    DeviceIdentity2 Endpoint,
    string? Path,
    Func<CancellationToken, IResponseSession?> Open);
