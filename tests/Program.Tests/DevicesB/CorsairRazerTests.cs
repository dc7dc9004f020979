/*
 * Exercises the K100 battery parser on its wired and wireless transports, the lighting and DPI
 * settings of a mouse model, a battery poller driven through a fake HID device, and a framed
 * charge-reply parser. Parser tests pass raw bytes and check the decoded value, the offset where
 * the payload was found, and each kind of refusal. The poller test plugs CorsairDouble into
 * BatteryPoller and reads the result from the upserts recorded on the provider context.
 */
using DeviceProfiles;
using Devices2;
using Xunit;

namespace Program.Tests.DevicesB;

public class CorsairRazerTests
{
    [Fact]
    public void K100BatteryAndChargingRepliesAfterReportId()
    {
        var wireless = K100Protocol.WirelessTransport;
        // The leading zero is skipped, so the payload is found at offset 1. Bytes 0x6B, 0x03 read
        // low byte first are 875, and the test expects 87 percent.
        byte[] battery = { 0x00, wireless.ResponseRoute, 2, 0, 0x6B, 0x03 };
        Assert.True(K100Protocol.TryParseBatteryLevel(wireless, battery, out var level, out int offset, out _));
        Assert.Equal((1, 87), (offset, level.Percent));

        // With no leading report-id byte, the charging reply is found at offset 0.
        byte[] charging = { wireless.ResponseRoute, 2, 0, 1, 0 };
        Assert.True(K100Protocol.TryParseChargingState(wireless, charging, out _, out offset, out _));
        Assert.Equal(0, offset);
    }

    [Fact]
    public void K100RefusesOverRangeShortOrForeignReplies()
    {
        var wireless = K100Protocol.WirelessTransport;
        // Read the same way, 0xE9, 0x03 is 1001, which is refused with an error. A reply without
        // level bytes is also refused.
        Assert.False(K100Protocol.TryParseBatteryLevel(wireless, new byte[] { wireless.ResponseRoute, 2, 0, 0xE9, 0x03 }, out _, out _, out string error));
        Assert.NotEmpty(error);
        Assert.False(K100Protocol.TryParseBatteryLevel(wireless, new byte[] { wireless.ResponseRoute, 2, 0, 0 }, out _, out _, out _));
        // A wireless reply parsed with the wired transport is not recognised and leaves the offset
        // at -1.
        Assert.False(K100Protocol.TryParseBatteryLevel(K100Protocol.WiredTransport, new byte[] { wireless.ResponseRoute, 2, 0, 1, 0 }, out _, out int offset, out _));
        Assert.Equal(-1, offset);
    }

    [Fact]
    public void RazerEffectsFollowEffectIndexOrder()
    {
        Assert.Equal(new[] { LightingEffect.Static, LightingEffect.Breathing, LightingEffect.Spectrum, LightingEffect.Wave },
            Enum.GetValues<LightingEffect>());

        // The default colour is full white. At time 0, breathing gives all-dark channels, static
        // frames do not change with time, and wave gives its two LEDs different colours.
        Assert.Equal(new byte[] { 255, 255, 255 }, new LightingSettings().GetColorBytes());
        var breathing = new LightingSettings { Effect = LightingEffect.Breathing, PeriodSeconds = 4 };
        Assert.All(ColorCalculator.BuildEffectFrames(breathing, 2, 0), channel => Assert.Equal(0, channel));
        var still = new LightingSettings { Effect = LightingEffect.Static, PeriodSeconds = 4 };
        Assert.Equal(ColorCalculator.BuildEffectFrames(still, 2, 0), ColorCalculator.BuildEffectFrames(still, 2, 1.3));
        var wave = new LightingSettings { Effect = LightingEffect.Wave, PeriodSeconds = 4 };
        byte[] frames = ColorCalculator.BuildEffectFrames(wave, 2, 0);
        Assert.NotEqual(frames.AsSpan(0, 3).ToArray(), frames.AsSpan(3, 3).ToArray());
    }

    [Fact]
    public void RazerLevelColourStepsAndRangeChecks()
    {
        // With one LED, 10 in the second argument gives red and 100 gives green, and 101 throws.
        // At 10, a third argument of 0 gives all-dark channels.
        Assert.Equal(new byte[] { 255, 0, 0 }, ColorCalculator.BuildGradientFrames(1, 10, 4));
        Assert.All(ColorCalculator.BuildGradientFrames(1, 10, 0), channel => Assert.Equal(0, channel));
        Assert.Equal(new byte[] { 0, 255, 0 }, ColorCalculator.BuildGradientFrames(1, 100, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => ColorCalculator.BuildGradientFrames(1, 101, 0));
        Assert.Equal(new byte[] { 0, 128, 0 }, ColorCalculator.BuildLevelFrames(1, 1.5));
    }

    [Fact]
    public void RazerDpiStagesMustFitTheModel()
    {
        // 0x00DB resolves to the single supported model, and 0x00A4 resolves to nothing.
        var model = ModelCatalog.FindModel(0x00DB)!;
        Assert.Same(ModelCatalog.SupportedModel, model);
        Assert.Null(ModelCatalog.FindModel(0x00A4));

        // Stage 2 of two stages passes and stage 3 is refused. An X of 26 000 DPI passes, while a
        // polling rate of 250 or a DpiY of 50 fails validation.
        var performance = new PerformanceSettings { CurrentStage = 2, PollingRate = 2000 };
        performance.Stages.Add(new DpiStage3 { DpiX = 800, DpiY = 800 });
        performance.Stages.Add(new DpiStage3 { DpiX = 26_000, DpiY = 1600 });
        performance.Validate(model);

        performance.CurrentStage = 3;
        Assert.Throws<ArgumentException>(() => performance.Validate(model));
        performance.CurrentStage = 1;
        performance.PollingRate = 250;
        Assert.Throws<ArgumentException>(() => performance.Validate(model));
        performance.PollingRate = 1000;
        performance.Stages[0].DpiY = 50;
        Assert.Throws<ArgumentException>(() => performance.Validate(model));
    }

    /// <summary>A wired Corsair device: an output/input pair of id 0, 65 bytes, answering each read from a queue.</summary>
    private sealed class CorsairDouble(int productId, params byte[][] replies) : IHidDevice
    {
        private readonly Queue<byte[]> _replies = new(replies);
        public readonly List<(string Kind, byte[] Data)> Sent = new();
        public string PhysicalKey => "usb-9";
        public string Path => "hid-9";
        public int ProductId => productId;
        public IReadOnlyList<HidReport> Reports { get; } = new[] { new HidReport(ReportKind.Output, 0, 65), new HidReport(ReportKind.Input, 0, 65) };
        public string BragiProtocol => "";
        public void Close() { }
        public void Dispose() { }
        public void SendFeatureReport(byte[] data) => Sent.Add(("feature", data));
        public void SendOutputReport(byte[] data) => Sent.Add(("output", data));
        /// <summary>
        /// SendRequest throws, so the poller has to use the output-report path, as the test
        /// asserts.
        /// </summary>
        public void SendRequest(byte[] data) => throw new InvalidOperationException();
        public int ReadReport(byte[] data, int timeout)
        {
            // Returns 0 once the queue is empty, and otherwise copies the next reply into the
            // caller's buffer.
            if (_replies.Count == 0) return 0;
            byte[] reply = _replies.Dequeue();
            reply.CopyTo(data, 0);
            return reply.Length;
        }
    }

    [Fact]
    public void CorsairPollerSendsOutputRequestAndReportsLevel()
    {
        // The first reply has 7, not 100, in byte 1, so the poller has to read on to the status
        // reply. There 0x37 gives 55 percent and state 4 counts as charging.
        var device = new CorsairDouble(2621, new byte[] { 0, 7 }, new byte[] { 0, 100, 0, 0x37, 0x80, 4 });
        var context = new ProviderContextDouble();
        new BatteryPoller(_ => Task.FromResult<IReadOnlyList<IHidDevice>>(new[] { device })).RefreshAsync(context, null, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal("output", device.Sent.Single().Kind);
        // The only request is an output report whose first two bytes are 0 and 100.
        Assert.Equal(new byte[] { 0, 100 }, device.Sent.Single().Data.Take(2));
        var upsert = context.Upserts.Last();
        Assert.Equal((DeviceCatalog2.FindDevice(2621)!.Name, 55, true), (upsert.Name, upsert.Battery, upsert.IsCharging));
    }

    [Theory]
    [InlineData(new byte[] { 100, 0, 0x37, 0x00, 4 })] // no valid flag
    [InlineData(new byte[] { 100, 0, 0x65, 0x80, 1 })] // over 100
    [InlineData(new byte[] { 100, 0, 0x37, 0x80, 3 })] // unknown state
    [InlineData(new byte[] { 99, 0, 0x37, 0x80, 1 })] // other reply
    public void CorsairStatusReplyIsRefused(byte[] reply)
        => Assert.False(ReportScanner.TryParseReport(DeviceFamilies.Standard, reply, out _, out _, out _));

    /// <summary>
    /// Copies the frame to index 1 of a zeroed buffer of the protocol's report length, leaving byte
    /// 0 as the report-id slot.
    /// </summary>
    private static byte[] WobReply(params byte[] frame)
    {
        byte[] report = new byte[DeviceProtocol.WobProtocolHelpers.ReportLength];
        frame.CopyTo(report, 1);
        return report;
    }

    [Fact]
    public void WobChargeReplyGivesLevelAndBadFramesAreRefused()
    {
        // Byte 2 equals the frame's byte count: 6 for the 0xBB frame with a level and one more
        // byte, and 5 for the shorter 0x65 frame.
        Assert.Equal(new DeviceProtocol.BatteryReport2(0xBB, 73, 1), DeviceProtocol.WobProtocolHelpers.TryParseReport(WobReply(0xBE, 0xBB, 6, 73, 1, 0xED)));
        Assert.Equal(new DeviceProtocol.BatteryReport2(0x65, 1), DeviceProtocol.WobProtocolHelpers.TryParseReport(WobReply(0xBE, 0x65, 5, 1, 0xED)));
        // A level of 101, an end byte of 0xEE instead of 0xED, or a 2 in the 0x65 frame each give
        // null.
        Assert.Null(DeviceProtocol.WobProtocolHelpers.TryParseReport(WobReply(0xBE, 0xBB, 6, 101, 1, 0xED)));
        Assert.Null(DeviceProtocol.WobProtocolHelpers.TryParseReport(WobReply(0xBE, 0xBB, 6, 73, 1, 0xEE)));
        Assert.Null(DeviceProtocol.WobProtocolHelpers.TryParseReport(WobReply(0xBE, 0x65, 5, 2, 0xED)));
    }
}
