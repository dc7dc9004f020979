/*
 * Drives battery queries against scripted replies and checks the readings that come back. Each
 * async test gives QueryDeviceAsync a delegate that receives the outgoing request and an accept
 * predicate. The delegate returns its canned reply only when accept takes it, so the code under
 * test does its own reply filtering. Further tests cover the unified battery status parser, the
 * model catalog's entries and name matching, and Throttle.TryExchange. In that last test the
 * writer and reader share one queue, and the clock is a counter the test advances on each call.
 */
using App.Devices;
using DeviceProtocol3;
using Xunit;
using DeviceProfile = DeviceProtocol3.DeviceProfile;

namespace Program.Tests.DevicesB;

public class LogitechReportTests
{
    /// <summary>
    /// A HID++ 2.0 device on its own link: root feature (index 0) gives device information at 5
    /// and battery voltage (0x1001) at 6.
    /// </summary>
    private static Task<byte[]> Device(byte[] request, Func<byte[], bool> accept, byte[] voltageReply)
    {
        // The reply is 20 bytes: 17 and 255 first, then request bytes 2 and 3 echoed back, then
        // the payload from byte 4 on.
        byte[] reply = new byte[20];
        reply[0] = 17;
        reply[1] = 255;
        reply[2] = request[2];
        reply[3] = request[3];
        // The payload depends on request byte 2 and request bytes 4 and 5. A root (index 0) lookup
        // of 0x0003 answers index 5, and one of 0x1001 answers index 6. Index 5 answers a block
        // whose bytes 1 to 4 become the unit id "AABBCCDD", and index 6 answers voltageReply.
        // Anything else gets an empty payload, which leaves the reply zero past byte 3.
        byte[] payload = (request[2], request[4], request[5]) switch
        {
            (0, 0x00, 0x03) => [5],
            (0, 0x10, 0x01) => [6],
            (5, _, _) => [1, 0xAA, 0xBB, 0xCC, 0xDD, 0, 0, 0xC0, 0x8D, 0, 0, 0, 0, 0, 0],
            (6, _, _) => voltageReply,
            _ => [],
        };
        payload.CopyTo(reply, 4);
        // A reply the predicate turns down comes back as null.
        return Task.FromResult(accept(reply) ? reply : null!);
    }

    [Fact]
    public async Task Hidpp20VoltageReplyGivesPercentChargingAndUnitId()
    {
        // 1133 is the decimal form of the vendor id 0x046D that the catalog test below checks.
        DeviceProfile profile = ReportProtocol.FindDevice(1133, 49293);

        // Bytes 0x0F 0x50 give 3920 mV, which is 20 of the 50 mV between the two curve points, so
        // 70 + 5 × 20 / 50 = 72. The third byte 0x80 pairs with Charging in the expected reading.
        BatteryInfo? info = await ReportProtocol.QueryDeviceAsync(profile, new BatteryReadingCache(),
            (request, accept) => Device(request, accept, [0x0F, 0x50, 0x80]));

        // 3920 mV lies between the 3900 (70 %) and 3950 (75 %) points of the curve.
        Assert.Equal(new BatteryInfo(new BatteryReading2(72, BatteryState.Charging, 3920, true), "AABBCCDD"), info);
    }

    [Fact]
    public async Task ErrorReplyOrMissingFeatureGivesNoReading()
    {
        DeviceProfile profile = ReportProtocol.FindDevice(1133, 49293);
        // Calls to index 6 get an error frame: 255 in byte 2, the request's bytes 2 and 3 after
        // it, then code 5. Every other request goes to Device with an empty voltage payload.
        Task<byte[]> Failing(byte[] request, Func<byte[], bool> accept)
        {
            byte[] error = [17, 255, 255, request[2], request[3], 5, 0];
            return request[2] == 6 ? Task.FromResult(accept(error) ? error : null!) : Device(request, accept, []);
        }

        // The error frame answering the voltage call leaves the query with no info.
        Assert.Null(await ReportProtocol.QueryDeviceAsync(profile, new BatteryReadingCache(), Failing));
        // A vendor id one off from the known one gives no profile.
        Assert.Null(ReportProtocol.FindDevice(1134, 49293));
    }

    [Fact]
    public async Task AdcFrameNeedsTheLinkBit()
    {
        DeviceProfile headset = ReportProtocol.FindDevice(1133, 2662);
        // The frame carries 0x0F 0xA0 (4000 mV) at bytes 4 and 5 and the flags at byte 6; it
        // ignores the request.
        Task<byte[]> Adc(byte flags) => Task.FromResult<byte[]>([17, 255, 7, 1, 0x0F, 0xA0, flags]);

        // Flags 3 has bit 0 set, and the expected reading is 80 %, Charging, 4000 mV and
        // approximate.
        BatteryInfo? linked = await ReportProtocol.QueryDeviceAsync(headset, new BatteryReadingCache(), (request, accept) => Adc(3).ContinueWith(t => accept(t.Result) ? t.Result : null!));
        Assert.Equal(new BatteryReading2(80, BatteryState.Charging, 4000, true), linked!.Value.Battery);

        // Flags 2 clears bit 0 but keeps bit 1, and the same frame now gives no info.
        Assert.Null(await ReportProtocol.QueryDeviceAsync(headset, new BatteryReadingCache(), (request, accept) => Adc(2).ContinueWith(t => accept(t.Result) ? t.Result : null!)));
    }

    /// <summary>
    /// With capabilities 2 and a first byte of 55, the percent is exact. With no capabilities, or
    /// with a first byte of 120 that lies above 100, the level flag in byte 1 decides: 4 gives 50
    /// and 8 gives 90, and the reading is approximate. The third byte sets the state: 1 is
    /// Charging, 0 is Discharging and 3 is Full.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 55, 4, 1 }, (byte)2, 55, BatteryState.Charging, false)]
    [InlineData(new byte[] { 0, 4, 0 }, null, 50, BatteryState.Discharging, true)]
    [InlineData(new byte[] { 120, 8, 3 }, (byte)2, 90, BatteryState.Full, true)]
    public void UnifiedBatteryStatusUsesPercentOrLevelFlag(byte[] data, byte? capabilities, int percent, BatteryState state, bool approximate)
    {
        // Every expected reading has voltage -1.
        Assert.Equal(new BatteryReading2(percent, state, -1, approximate), BatteryStatusService.ParseUnifiedBatteryStatus(data, capabilities));
    }

    [Fact]
    public void SupportedModelListCarriesLogitechAndEweadnTables()
    {
        var entries = new Core.DeviceModelCatalog().Entries;

        // 0x046D equals the decimal 1133 passed to FindDevice above.
        Assert.Contains(entries, entry => entry.VendorId == 0x046D && entry.ProductId == 49293
            && entry.Sources.Contains(EasyBluetooth.Models.DeviceSource.Logitech));
        Assert.Contains(entries, entry => entry.VendorId == 3141 && entry.ProductId == 65273
            && entry.Sources.Contains(EasyBluetooth.Models.DeviceSource.Eweadn));
    }

    [Theory]
    [InlineData(EasyBluetooth.Models.DeviceSource.WanlingJingji, "Wireless Mouse")]
    [InlineData(EasyBluetooth.Models.DeviceSource.DarmoShark, "N3 Mouse")]
    public void CatalogKeywordThatIsOnlySpaceOrDigitsMatchesNoOtherName(EasyBluetooth.Models.DeviceSource source, string name)
    {
        // With fallback matching off, neither name may produce a match flagged as a name match.
        var device = new EasyBluetooth.Models.DeviceModel { DeviceId = "dev", Name = name, Source = source };

        Assert.DoesNotContain(new Core.DeviceModelCatalog().FindMatches(device, includeFallback: false), match => match.MatchesName);
    }

    [Fact]
    public void AstroA50ExchangeMatchesTheSequenceOnAnyReader()
    {
        var replies = new Queue<byte[]>();
        byte sequence = 64;
        // Each write queues an all-zero 64-byte frame, then a reply whose byte 2 is the request's
        // byte 2 with bit 0 set (64 | 1 = 65 for sequence 64). The zero frame therefore always
        // comes before the real reply.
        var writer = new StorageSpec("out", false, null!, (request, _) =>
        {
            replies.Enqueue(new byte[64]);
            byte[] reply = new byte[64];
            reply[0] = 2; reply[1] = 2; reply[2] = (byte)(request[2] | 1); reply[3] = 0xD0;
            replies.Enqueue(reply);
        });
        // Frames come back in queue order, and TimeoutException is thrown once the queue is empty.
        var reader = new StorageSpec("in", false, _ => replies.TryDequeue(out byte[]? next) ? next : throw new TimeoutException(), null!);
        long now = 0;

        // The clock advances 10 per call, well inside the 3000 limit. The expected result names
        // the spec used for each direction, 80 % and charging.
        bool read = Throttle.TryExchange([writer, reader], () => now += 10, () => sequence, () => { }, CancellationToken.None, _ => { },
            out string? outputPath, out string? inputPath, out int level, out bool charging, 3000);

        Assert.True(read);
        Assert.Equal(("out", "in", 80, true), (outputPath, inputPath, level, charging));
        // A writer that queues nothing leaves the reader only timing out. The clock steps 500 per
        // call against a limit of now + 2000, so the exchange gives up and reports level -1.
        Assert.False(Throttle.TryExchange([writer with { Write = (_, _) => { } }, reader], () => now += 500, () => sequence, () => { }, CancellationToken.None, _ => { },
            out _, out _, out level, out _, (int)now + 2000));
        Assert.Equal(-1, level);
    }
}
