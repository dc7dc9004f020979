/*
 * Covers two report-8 protocols and two more battery readers through hand-written doubles. One is
 * a HID device that answers each write with a reply chosen by its code byte, another is a clock
 * that advances only when asked to delay, and the rest are delegate-based transports. Each test
 * queues the replies a device would send and runs the reader. It then checks both the decoded
 * status and the exact requests written, in order. Refusals, unlinked receivers and out-of-range
 * levels are tested next to the good path, and the zero-percent retry is counted through its
 * transport.
 */
using DeviceCatalog;
using Devices;
using Localization;
using Protocol;
using Xunit;

namespace Program.Tests.DevicesB;

public class EweadnAtkTests
{
    /// <summary>Answers each report-8 request with the queued reply for its code.</summary>
    private sealed class Report8Device(int productId, Dictionary<byte, byte[]> replies) : PhysicalDevice
    {
        /// <summary>
        /// Replies waiting to be read. A write queues one only when its code byte has an entry in
        /// replies.
        /// </summary>
        private readonly Queue<byte[]> pending = new();
        public readonly List<byte[]> Written = new();
        public byte[]? Feature;
        public string Path => "path";
        public string PhysicalKey => "key";
        public int VendorId => 13652;
        public int ProductId => productId;
        public IReadOnlyList<DeviceRecord2> Reports { get; } = [new(DeviceKind.Input, 8, 17)];
        public void Open() { }
        public void SendFeatureReport(byte[] buffer) => Written.Add(buffer);
        /// <summary>
        /// Copies Feature into the buffer, so a test that uses the feature path must set Feature
        /// first.
        /// </summary>
        public void GetFeatureReport(byte[] buffer) => Feature!.CopyTo(buffer, 0);
        public void WriteReport(byte[] buffer)
        {
            Written.Add(buffer);
            if (replies.TryGetValue(buffer[1], out byte[]? reply)) pending.Enqueue(reply);
        }
        public int ReadReport(byte[] buffer, int timeoutMs)
        {
            // An empty queue reads 0 bytes.
            if (!pending.TryDequeue(out byte[]? reply)) return 0;
            reply.CopyTo(buffer, 0);
            return reply.Length;
        }
        public void Dispose() { }
    }

    private sealed class Clock : ITimeSource
    {
        public long Milliseconds { get; private set; }
        /// <summary>
        /// Delay adds to Milliseconds instead of sleeping, so time limits in the code under test
        /// pass without real waiting.
        /// </summary>
        public void Delay(int milliseconds, CancellationToken cancellationToken) => Milliseconds += milliseconds;
    }

    /// <summary>
    /// Builds a 17-byte input report with id 8 at index 0, the code at index 1, and the given bytes
    /// set by index.
    /// </summary>
    private static byte[] Reply(byte code, params (int Index, byte Value)[] bytes)
    {
        byte[] reply = new byte[17];
        reply[0] = 8;
        reply[1] = code;
        foreach ((int index, byte value) in bytes) reply[index] = value;
        return reply;
    }

    [Fact]
    public void EweadnModelLinkAndBatteryRepliesGiveTheReading()
    {
        // Code 1 answers with model bytes at 10 to 12, and code 3 with the link state in byte 6.
        // Code 4 answers with the percent in byte 6 and the charging flag in byte 7.
        var device = new Report8Device(64309, new()
        {
            [1] = Reply(1, (5, 8), (10, 41), (11, 19), (12, 5)),
            [3] = Reply(3, (5, 1), (6, 1)),
            [4] = Reply(4, (5, 2), (6, 57), (7, 1)),
        });

        var status = Eweadn.ReadPresence(device, new Clock(), long.MaxValue, CancellationToken.None);

        // Byte 11 of the model reply picks the key: 19 gives BHE here, and 15 gives BHF in the
        // next test.
        Assert.Equal(StringTable.BHE(), status.Model!.Key);
        Assert.Equal(57, status.Percent);
        Assert.True(status.Charging);
        // Each request is report 8 with a last byte that brings its sum to 0x55.
        Assert.Equal(new byte[] { 1, 3, 4 }, device.Written.Select(request => request[1]));
        Assert.All(device.Written, request => Assert.Equal(0x55, request.Sum(value => value) & 0xFF));
    }

    [Fact]
    public void EweadnUnlinkedReceiverGivesModelWithoutPercentAndRefusalStopsTheRead()
    {
        var unlinked = new Report8Device(64309, new()
        {
            [1] = Reply(1, (5, 8), (10, 41), (11, 15), (12, 5)),
            [3] = Reply(3, (5, 1), (6, 0)),
        });
        var status = Eweadn.ReadPresence(unlinked, new Clock(), long.MaxValue, CancellationToken.None);
        Assert.Equal(StringTable.BHF(), status.Model!.Key);
        // When byte 6 of the code 3 reply is 0, the model is still reported but the percent stays
        // null.
        Assert.Null(status.Percent);

        // Answering the first request with a code 10 reply ends the read with a default status.
        var refusing = new Report8Device(64309, new() { [1] = Reply(10) });
        Assert.Equal(default, Eweadn.ReadPresence(refusing, new Clock(), 1000, CancellationToken.None));

        // A percent of 101 in byte 6 makes the battery reply refused.
        Assert.False(SupportedDevices.TryParseBattery(Reply(4, (6, 101)), out _, out _, out _));
    }

    [Fact]
    public void DirectHidProbeReadingReachesTheHostAndRefusalIsNoAnswer()
    {
        var replies = new Dictionary<byte, byte[]> { [1] = Reply(1, (5, 8), (10, 41), (11, 19)), [4] = Reply(4, (5, 2), (6, 80), (7, 1)) };
        var pending = new Queue<byte[]>();
        int budget = 50;
        // The first delegate queues the reply keyed by the request's code byte, and the second
        // dequeues it, giving null when none is waiting.
        BatteryProviders2.BatteryReading2 Probe() => BatteryProviders2.ReportProbe.Probe(
            request => { if (replies.TryGetValue(request[1], out byte[]? reply)) pending.Enqueue(reply); },
            _ => pending.TryDequeue(out byte[]? reply) ? reply : null, () => budget--, () => { }, CancellationToken.None);

        Assert.IsType<BatteryProviders2.BatteryProvider>(new BatteryProviders2.HidBatteryPlugin().CreateBatteryProvider());
        var state = new BatteryProviders2.BatteryDevice("key", "hid:key");
        var context = new ProviderContextDouble();
        // ApplyReading turns the probe result into one upsert under the device id given to the
        // BatteryDevice.
        state.ApplyReading(context, Probe());
        Assert.Equal(("hid:key", 80, true), (context.Upserts.Single().DeviceId, context.Upserts.Single().Battery, context.Upserts.Single().IsCharging));

        // Answering the model request with code 10 leaves the reading without a model response.
        replies[1] = Reply(10);
        Assert.False(Probe().HasModelResponse);
    }

    [Fact]
    public void FeatureReportLevelAndChargingBitAfterDrain()
    {
        var device = new Report8Device(16576, new());
        device.Feature = new byte[12];
        device.Feature[0] = 6;
        // Byte 0 is report id 6. Byte 10 holds 0x85, whose high bit marks charging and whose low
        // bits give 5 percent.
        device.Feature[3] = 0x81;
        device.Feature[9] = 1;
        device.Feature[10] = 0x85;

        var status = ProductCatalog.QueryBatteryLevel(device, 12, new Clock(), long.MaxValue, CancellationToken.None, () => 0);

        Assert.Equal(5, status.Percent);
        Assert.True(status.Charging);
        // Exactly one feature report is written: id 6, 0x81 at byte 3 and 3 at byte 8, zero-padded
        // to the 12 bytes passed in.
        Assert.Equal(new byte[] { 6, 0, 0, 0x81, 0, 0, 0, 0, 3, 0, 0, 0 }, device.Written.Single());
    }

    private sealed class Connection(Func<byte[], byte[]?> answer) : DeviceConnection
    {
        public DeviceCatalog.ReportLayout Layout => new(8, 17, 8, 17);
        public byte[] WriteAndAwaitReply(byte[] request, byte reportId, int timeoutMs, Func<byte[], bool> isReply, int attempts)
        {
            byte[]? reply = answer(request);
            // Returns null, with the nullable warning suppressed, when there is no answer or
            // isReply rejects it. SendFeatureReport throws, so Identify has to use this path.
            return reply != null && isReply(reply) ? reply : null!;
        }
        public byte[] SendFeatureReport(byte[] request) => throw new NotSupportedException();
    }

    [Fact]
    public void AtkLegacyMouseHandshakeThenBattery()
    {
        DeviceSpec spec = EndpointCatalog.Endpoints.First(endpoint => endpoint.Pid == 62737);
        var connection = new Connection(request => request[1] switch
        {
            1 => Reply(1, (10, 118), (11, 2), (12, 0)),
            4 => Reply(4, (6, 64), (7, 1)),
            _ => null,
        });

        // The code 1 handshake is answered first, then code 4, whose bytes 6 and 7 give 64 percent
        // and charging.
        DeviceBatteryStatus status = DeviceIdentifier.Identify(spec, connection);

        Assert.Equal(new DeviceBatteryStatus(spec.Name, 64, true, false), status);
        // FindEndpoint matches when the spec's path lies inside a longer path string, and
        // GetEndpointName gives null for these arguments.
        Assert.Equal(spec, EndpointCatalog.FindEndpoint(13652, 62737, "x" + spec.Path + "x", null));
        Assert.Null(EndpointCatalog.GetEndpointName(spec, 118, 2, 2));
    }
}

public class PmoReaderTests
{
    [Fact]
    public async Task BatteryQueryRunsItsCommandsThenCloses()
    {
        var replies = System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
        var sent = new List<byte>();
        // Echoes each frame back with byte 8 set to 85. For command 6 it also adds 64 at byte 9
        // and 1 at byte 10, which the reading reports.
        void Send(byte[] frame)
        {
            sent.Add(frame[2]);
            byte[] reply = (byte[])frame.Clone();
            reply[8] = 85;
            if (frame[2] == 6) { reply[9] = 64; reply[10] = 1; }
            replies.Writer.TryWrite(reply);
        }

        var reading = await DeviceProtocol2.BatteryReader2.ReadBatteryAsync(false, 0x1234, 8, 33,
            ct => replies.Reader.ReadAsync(ct).AsTask(), Send, () => { }, CancellationToken.None, 3000);

        Assert.Equal(new DeviceProtocol2.BatteryReading(0x1234, 64, 1), reading);
        // Command bytes at index 2 go out in the order 16, 48, 6, 17.
        Assert.Equal(new byte[] { 16, 48, 6, 17 }, sent);
    }
}

public class MisionReaderTests
{
    private sealed class Transport(params byte[][] replies) : DeviceProtocol2.IDeviceTransport
    {
        private readonly Queue<byte[]> pending = new(replies);
        public readonly List<byte> Requests = new();
        public IReadOnlyList<DeviceProtocol2.DeviceRecord> EnumerateCandidates() => [];
        /// <summary>
        /// Records each request code and succeeds only while replies remain. An empty queue yields
        /// an empty response and false.
        /// </summary>
        public bool TryRead(DeviceProtocol2.DeviceRecord device, DeviceProtocol2.ControlRequest request, out byte[] response, out string error)
        {
            Requests.Add(request.Request);
            response = pending.Count > 0 ? pending.Dequeue() : [];
            error = string.Empty;
            return response.Length > 0;
        }
    }

    [Fact]
    public void ChargingThenBatteryControlRepliesGiveTheReadingAndZeroIsRetried()
    {
        var device = new DeviceProtocol2.DeviceRecord("key", "id", "path", "instance");
        // The 0x86 reply comes first and gives the charging state, then the 0x87 reply gives 57
        // percent.
        var transport = new Transport([0x86, 0], [0x87, 57]);

        var result = new DeviceProtocol2.BatteryReader(transport, delay: (_, _) => { }).ReadAll([device], CancellationToken.None).Single();

        Assert.True(result.Success);
        Assert.Equal((57, true, true), (result.Frame.Percent, result.Frame.IsCharging, result.HasChargingState));
        Assert.Equal(new byte[] { 0x86, 0x87 }, transport.Requests);

        // A model that does not accept 0 % retries up to three times and then fails.
        var share = device with { Model = new DeviceProtocol2.DeviceModel2(0x3206, 0x7015, 0, "mision-share", "Share", false, false) };
        var zero = new Transport([0x87, 0], [0x87, 0], [0x87, 0]);
        var failed = new DeviceProtocol2.BatteryReader(zero, delay: (_, _) => { }).ReadAll([share], CancellationToken.None).Single();
        Assert.False(failed.Success);
        Assert.Equal(3, failed.AttemptCount);
    }
}
