/*
 * Runs DeviceCommands through DevicePowerMonitor against a fake dock that answers each feature
 * report from a table keyed by bytes 6 and 7 of the request. Every test first refreshes the dock
 * so that it finds a mouse, then sends commands to the mouse or to the dock, chosen by the top
 * three bits of byte 1. The tests check the request bytes, how reply codes are scaled or refused,
 * and that a bad status raises DeviceStatusException and makes the next call reopen the channel.
 */
using App.Battery.Protocol;
using DeviceProfiles;
using DeviceCommands = DeviceProfiles.DeviceCommands;
using Xunit;

namespace Program.Tests.Razer;

public class DockCommandTests
{
    /// <summary>The dock's feature-report channel: answers each frame with a sealed reply.</summary>
    private sealed class FakeDock : DeviceConnection
    {
        public List<byte[]> Sent { get; } = new();
        public Dictionary<(byte, byte), byte[]> Replies { get; } = new();
        public byte Status { get; set; } = 2;
        public int Opened { get; set; }
        /// <summary>
        /// Holds the reply to the last sent frame. It is rebuilt on every send and handed out by
        /// GetFeatureReportAsync.
        /// </summary>
        private byte[] _reply = new byte[90];

        public Task SendFeatureReportAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            Sent.Add(data);
            // Without a set reply the request payload is echoed.
            byte[] payload = Replies.TryGetValue((data[6], data[7]), out var r) ? r : data.AsSpan(8, data[5]).ToArray();
            _reply = new byte[90];
            // The status goes in byte 0 and the payload length in byte 5; bytes 1, 6 and 7 are
            // mirrored from the request.
            _reply[0] = Status; _reply[1] = data[1]; _reply[5] = (byte)payload.Length; _reply[6] = data[6]; _reply[7] = data[7];
            payload.CopyTo(_reply, 8);
            // Seal runs after the payload is in place, so it covers the finished reply.
            ReportFrame.Seal(_reply);
            return Task.CompletedTask;
        }

        public Task<byte[]> GetFeatureReportAsync(CancellationToken cancellationToken = default) => Task.FromResult(_reply);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private static async Task<(DevicePowerMonitor, FakeDock)> DockWithMouse()
    {
        var dock = new FakeDock();
        // This reply to the 0x00, 0xBF query is what lets RefreshDockAsync find a mouse behind the
        // dock.
        dock.Replies[(0x00, 0xBF)] = [1, 0, 0x00, 0xDA];
        // Opened counts channel openings; the lighting test expects a second opening after a
        // failure.
        var session = new DevicePowerMonitor("dock-1", _ => { dock.Opened++; return Task.FromResult<DeviceConnection>(dock); });
        await session.RefreshDockAsync();
        // The refresh traffic is dropped so that each test sees only its own frames.
        dock.Sent.Clear();
        return (session, dock);
    }

    /// <summary>
    /// Adapts an operation that returns no result to RunOnDeviceAsync, which takes a function
    /// returning a value.
    /// </summary>
    private static Task<bool> OnMouse(DevicePowerMonitor session, Func<FrameExchanger, CancellationToken, Task> op) =>
        session.RunOnDeviceAsync(session.Mouse!, async (d, ct) => { await op(d, ct); return true; });

    [Fact]
    public async Task DimmingReadUsesTheReadFormAndScalesTheCode()
    {
        var (session, dock) = await DockWithMouse();
        dock.Replies[(0x07, 0x93)] = [1, 1, 64];

        var mode = await session.RunOnDeviceAsync(session.Mouse!, DeviceCommands.ReadModeAsync);

        // Code 64 reads back as 25. The codes scale by 2.56, so ModeToCode gives 0, 64 and 128 for
        // 0, 25 and 50.
        Assert.Equal((true, 25), mode);
        byte[] request = dock.Sent.Single();
        // The mask 0xE0 keeps the target bits: 0x00 here for the mouse, and 0xE0 for the dock in
        // the lighting test.
        Assert.Equal(0x00, request[1] & 0xE0); // mouse target
        Assert.Equal(new byte[] { 3, 0x07, 0x93, 1, 0, 0 }, request.AsSpan(5, 6).ToArray());
        Assert.Equal(new byte[] { 0, 64, 128 }, new[] { DeviceCommands.ModeToCode(0), DeviceCommands.ModeToCode(25), DeviceCommands.ModeToCode(50) });
    }

    [Fact]
    public async Task SleepIsSetBigEndianAndConfirmedByReadBack()
    {
        var (session, dock) = await DockWithMouse();
        dock.Replies[(0x07, 0x83)] = [0x01, 0x2C];

        await OnMouse(session, (d, ct) => DeviceCommands.SetDelayAsync(d, 300, ct));
        // 300 is 0x012C and is written high byte first after the set command 0x07, 0x03; the
        // second frame is the read-back command 0x83.
        Assert.Equal(new byte[] { 0x07, 0x03, 0x01, 0x2C }, dock.Sent[0].AsSpan(6, 4).ToArray());
        Assert.Equal(0x83, dock.Sent[1][7]);

        // The device keeps another value: the write is reported as failed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OnMouse(session, (d, ct) => DeviceCommands.SetDelayAsync(d, 600, ct)));
    }

    [Fact]
    public async Task StageTableIsReadAndUploadedWithItsPollingRate()
    {
        var (session, dock) = await DockWithMouse();
        dock.Replies[(0x04, 0x86)] = [1, 2, 2, 0, 0x03, 0x20, 0x03, 0x20, 0, 0, 1, 0x06, 0x40, 0x0C, 0x80, 0, 0];

        PerformanceSettings state = await session.RunOnDeviceAsync(session.Mouse!, DeviceCommands.ReadProgramAsync);
        Assert.Equal(2, state.CurrentStage);
        Assert.Equal(new[] { (800, 800), (1600, 3200) }, state.Stages.Select(s => (s.DpiX, s.DpiY)));

        dock.Sent.Clear();
        state.PollingRate = 500;
        await OnMouse(session, (d, ct) => DeviceCommands.UploadProgramAsync(d, state, ct));
        // The upload sends the table it read back unchanged, byte for byte, in bytes 8 to 24.
        Assert.Equal(dock.Replies[(0x04, 0x86)], dock.Sent[0].AsSpan(8, 17).ToArray());
        // The polling rate follows as a frame of its own: length 2, command 0x00, 0x40, then 1 and
        // 16 for a rate of 500.
        Assert.Equal(new byte[] { 2, 0x00, 0x40, 1, 16 }, dock.Sent[1].AsSpan(5, 5).ToArray());

        // Seven stages are more than the model holds.
        dock.Replies[(0x04, 0x86)] = [1, 1, 7, .. new byte[49]];
        await Assert.ThrowsAsync<ArgumentException>(() => session.RunOnDeviceAsync(session.Mouse!, DeviceCommands.ReadProgramAsync));
    }

    [Fact]
    public async Task PollingReadRefusesAnUnknownCode()
    {
        var (session, dock) = await DockWithMouse();
        dock.Replies[(0x00, 0xC0)] = [1, 8];
        // Code 8 reads as 1000; code 3 has no mapping and throws.
        Assert.Equal(1000, await session.RunOnDeviceAsync(session.Mouse!, DeviceCommands.ReadBandAsync));

        dock.Replies[(0x00, 0xC0)] = [1, 3];
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.RunOnDeviceAsync(session.Mouse!, DeviceCommands.ReadBandAsync));
    }

    [Fact]
    public async Task MouseBatteryInfoIsScaledFromTheRawLevel()
    {
        var (session, dock) = await DockWithMouse();
        dock.Replies[(0x07, 0x80)] = [0, 128];

        // A raw level of 128 gives 50 percent, stored both as the mouse level and as the charging
        // level.
        Assert.True(await session.ReadMousePowerAsync(CancellationToken.None));
        Assert.Equal(50, session.MouseBatteryPercent);
        Assert.Equal(50, session.ChargingBatteryPercent);
    }

    [Fact]
    public async Task DockLightingSendsColourFramesAndAFailureReopensTheChannel()
    {
        var (session, dock) = await DockWithMouse();
        var red = new LightingSettings { Color = "FF0000" };

        await session.RunOnDeviceAsync(session.Dock, async (d, ct) => { await DeviceCommands.ApplyConfigurationAsync(d, DeviceRole.Dock, red, ct); return true; });
        byte[] frame = dock.Sent.Single();
        // Dock target bits 0xE0, payload length 29, command 0x0F, 0x03.
        Assert.Equal(new byte[] { 0xE0, 29, 0x0F, 0x03 }, new[] { (byte)(frame[1] & 0xE0), frame[5], frame[6], frame[7] });
        Assert.Equal(7, frame[12]);
        // Byte 12 holds 7, and eight red LED triples fill bytes 13 to 36; 5 + 24 = 29 matches the
        // length byte.
        Assert.Equal(Enumerable.Repeat(new byte[] { 0xFF, 0, 0 }, 8).SelectMany(c => c), frame.AsSpan(13, 24).ToArray());

        dock.Sent.Clear();
        // Level 40 makes the call return false before any frame is sent.
        Assert.False(await session.RunOnDeviceAsync(session.Dock, (d, ct) => DeviceCommands.SetLevelAsync(d, DeviceRole.Dock, 40, ct)));
        Assert.Empty(dock.Sent);

        dock.Status = 5;
        // Status 5 in the reply surfaces as the exception's Status. The level-0 frame had already
        // gone out with every colour byte zero.
        var error = await Assert.ThrowsAsync<DeviceStatusException>(() => session.RunOnDeviceAsync(session.Dock, (d, ct) => DeviceCommands.SetLevelAsync(d, DeviceRole.Dock, 0, ct)));
        Assert.Equal(5, error.Status);
        Assert.All(dock.Sent.Single().AsSpan(13, 24).ToArray(), b => Assert.Equal(0, b));
        dock.Status = 2;
        await session.RunOnDeviceAsync(session.Dock, (d, ct) => DeviceCommands.SetLevelAsync(d, DeviceRole.Dock, 0, ct));
        // The failed exchange dropped the channel, so this call opened it a second time.
        Assert.Equal(2, dock.Opened);
    }
}
