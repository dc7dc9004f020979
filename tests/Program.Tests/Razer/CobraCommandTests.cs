/*
 * Drives CobraCommandService against an in-memory device that echoes every frame, then inspects
 * the recorded frames byte by byte. ExecuteAsync gets a device from the service's factory, hands a
 * CobraClient to the operation and disposes the device afterwards. In these tests each command
 * appears as a preamble write followed by the command frame. Stage and DPI limits are checked
 * before any frame is written, and TryExecuteAsync returns false for failures that make
 * ExecuteAsync throw.
 */
using App.Battery.Protocol;
using DeviceProfiles;
using DpiStage2 = App.Battery.Protocol.DpiStage2;
using Xunit;

namespace Program.Tests.Razer;

public class CobraCommandTests
{
    /// <summary>Answers every frame by echoing it with the given status byte (2 = done).</summary>
    private sealed class EchoDevice(byte status = 2) : HidDeviceBase
    {
        public List<byte[]> Writes { get; } = new();
        public bool Disposed { get; private set; }

        public Task WriteAsync(byte[] data, CancellationToken cancellationToken = default)
        {
            // The frame is stored as a copy, so a caller that reuses its buffer cannot change what
            // was recorded.
            Writes.Add((byte[])data.Clone());
            return Task.CompletedTask;
        }

        public Task<byte[]> ReadAsync(CancellationToken cancellationToken = default)
        {
            // The reply is the last written frame with byte 0 replaced by the status, so ReadAsync
            // needs at least one earlier write.
            var reply = (byte[])Writes[^1].Clone();
            reply[0] = status;
            return Task.FromResult(reply);
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// The factory ignores its argument; passing null makes the service find no device.
    /// </summary>
    private static CobraCommandService ServiceWith(HidDeviceBase? device) => new(_ => Task.FromResult(device));

    private static DpiConfig Config(int current, params (int X, int Y)[] stages) => new()
    {
        Mode = 1,
        CurrentStage = current,
        Stages = stages.Select(s => new DpiStage2 { X = s.X, Y = s.Y }).ToList()
    };

    [Fact]
    public async Task DpiWriteSendsPreambleThenStageTableFrame()
    {
        var device = new EchoDevice();
        await ServiceWith(device).ExecuteAsync((client, ct) => client.WriteProfile(Config(2, (800, 800), (1600, 3200)), ct), CancellationToken.None);

        Assert.Equal(2, device.Writes.Count);
        byte[] preamble = device.Writes[0], dpi = device.Writes[1];
        Assert.Equal(new byte[] { 0x1F, 0, 0, 0, 2, 0x00, 0x84 }, preamble.AsSpan(1, 7).ToArray());
        // Sequence 0, payload 3 + 2 * 7 bytes, class 4 / sub-command 6.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 17, 4, 6 }, dpi.AsSpan(1, 7).ToArray());
        // Three leading bytes (a 1, then the current stage and the stage count, both 2) come
        // before two 7-byte stages. Each stage is an index, then X and Y written high byte first,
        // then two zero bytes: 800 = 0x0320, 1600 = 0x0640, 3200 = 0x0C80. The 18th byte confirms
        // that nothing follows the 17-byte payload.
        Assert.Equal(
            new byte[] { 1, 2, 2, 0, 0x03, 0x20, 0x03, 0x20, 0, 0, 1, 0x06, 0x40, 0x0C, 0x80, 0, 0, 0 },
            dpi.AsSpan(8, 18).ToArray());
        Assert.True(ReportFrame.VerifyChecksum(dpi));
        // The device is disposed once the operation has completed.
        Assert.True(device.Disposed);
    }

    [Fact]
    public async Task StageChangeCarriesTheNewStageAndOutOfRangeValuesAreNotSent()
    {
        var device = new EchoDevice();
        var service = ServiceWith(device);
        var config = Config(1, (800, 800), (1600, 1600), (3200, 3200));

        await service.ExecuteAsync((client, ct) => client.SetCurrentStage(config, 3, ct), CancellationToken.None);
        // Writes[0] is the preamble. The stage frame carries 3 both as the new stage and as the
        // stage count, although the config still says 1.
        Assert.Equal(new byte[] { 1, 3, 3 }, device.Writes[1].AsSpan(8, 3).ToArray());

        // The list is cleared so that the check below proves neither refused call wrote a frame.
        device.Writes.Clear();
        // Only three stages exist, so stage 4 is out of range and ExecuteAsync throws.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.ExecuteAsync((client, ct) => client.SetCurrentStage(config, 4, ct), CancellationToken.None));
        // 30000 DPI is above the Cobra model's 26000 maximum.
        Assert.False(await service.TryExecuteAsync((client, ct) => client.WriteProfile(Config(1, (30000, 800)), ct), CancellationToken.None));
        Assert.Empty(device.Writes);
    }

    [Fact]
    public async Task StaticColourFillsEveryLedOfTheModel()
    {
        var device = new EchoDevice();
        Assert.True(await ServiceWith(device).TryExecuteAsync((client, ct) => client.SetStaticColor(new RgbColor(0x12, 0x34, 0x56), ct), CancellationToken.None));

        byte[] frame = device.Writes[1];
        // Byte 5 is the payload length 17, and bytes 6 and 7 are the command pair 0x0F, 0x03.
        Assert.Equal(new byte[] { 17, 0x0F, 0x03 }, frame.AsSpan(5, 3).ToArray());
        // After five leading bytes the colour repeats four times; 5 + 4 × 3 = 17 matches the
        // length byte.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 3, 0x12, 0x34, 0x56, 0x12, 0x34, 0x56, 0x12, 0x34, 0x56, 0x12, 0x34, 0x56 }, frame.AsSpan(8, 17).ToArray());
    }

    [Fact]
    public async Task NoDeviceOrRefusedCommandGivesFalseAndExecuteThrows()
    {
        bool ran = false;
        // The flag shows whether the service ever handed a client to the operation.
        Task Operation(CobraClient client, CancellationToken ct) { ran = true; return client.WriteProfile(new DpiConfig(), ct); }

        var none = ServiceWith(null);
        Assert.False(await none.TryExecuteAsync(Operation, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => none.ExecuteAsync(Operation, CancellationToken.None));
        // With no device the operation never runs, whichever entry point is used.
        Assert.False(ran);

        // Status 3 on the preamble: the write fails.
        var refusing = new EchoDevice(status: 3);
        Assert.False(await ServiceWith(refusing).TryExecuteAsync(Operation, CancellationToken.None));
        // Only the preamble was written, because its refused status stops the command frame; the
        // device is still disposed.
        Assert.Single(refusing.Writes);
        Assert.True(refusing.Disposed);
    }
}
