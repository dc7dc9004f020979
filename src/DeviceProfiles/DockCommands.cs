using App.Battery.Protocol;

namespace DeviceProfiles;

/// <summary>
/// Commands of the Razer dock control (dock and docked mouse), sent through the session's frame
/// channel. The set commands are the ones the tree sends: DPI stage table 4/6, polling rate
/// 0/0x40 and sleep seconds 7/3 as MouseDevice sends them, smart dimming 7/0x13 as the dock editor
/// sends it, the LED colour frame 0x0F/0x03 as DevicePowerMonitor.SetLedColorsAsync builds it.
/// A read is its set command with the high bit set, as the tree's reads are (7/0x80, 7/0x84,
/// 0/0xBF); it carries the set's leading selector byte, and the reply holds each value where the
/// set payload holds it.
/// </summary>
internal static class DeviceCommands
{
    private const byte ReadFlag = 0x80;
    private const byte DpiClass = 4, DpiCommand = 6;
    private const byte RateClass = 0, RateCommand = 0x40;
    private const byte SleepClass = 7, SleepCommand = 3;
    private const byte DimmingClass = 7, DimmingCommand = 0x13;
    private const byte LedClass = 0x0F, LedCommand = 0x03;
    private const int DockLedCount = 8;

    // The polling code is the interval in 1/8000 s units: 1000 Hz is 8, 125 Hz is 64.
    private const int RateBase = 8000;

    /// <summary>Percent to a 0..255 code, rounded as MouseDevice scales its 7/1 percentage.</summary>
    public static byte ModeToCode(int percent) =>
        checked((byte)Math.Round(percent * 255.0 / 100.0, MidpointRounding.AwayFromZero));

    /// <summary>Back to percent by integer division, as DevicePowerMonitor scales a raw level.</summary>
    private static int CodeToPercent(byte code) => code * 100 / 255;

    public static async Task<(bool Enabled, int Percent)> ReadModeAsync(FrameExchanger device, CancellationToken ct)
    {
        byte[] reply = await ReadAsync(device, DimmingClass, DimmingCommand, [1, 0, 0], 3, ct).ConfigureAwait(false);
        return (reply[1] != 0, CodeToPercent(reply[2]));
    }

    public static async Task<int> ReadCounterAsync(FrameExchanger device, CancellationToken ct)
    {
        byte[] reply = await ReadAsync(device, SleepClass, SleepCommand, new byte[2], 2, ct).ConfigureAwait(false);
        return ReportFrame.ReadUInt16BigEndian(reply);
    }

    /// <summary>Sets the sleep seconds (big-endian 16-bit) and reads them back.</summary>
    public static async Task SetDelayAsync(FrameExchanger device, int seconds, CancellationToken ct)
    {
        if (seconds is < 0 or > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        var payload = new byte[2];
        ReportFrame.WriteUInt16BigEndian(payload, (ushort)seconds);
        await device.SendAsync(SleepClass, SleepCommand, payload, ct).ConfigureAwait(false);
        int actual = await ReadCounterAsync(device, ct).ConfigureAwait(false);
        if (actual != seconds)
            throw new InvalidOperationException($"Sleep time reads back {actual} s, {seconds} s was set.");
    }

    public static async Task<int> ReadBandAsync(FrameExchanger device, CancellationToken ct)
    {
        byte[] reply = await ReadAsync(device, RateClass, RateCommand, [1, 0], 2, ct).ConfigureAwait(false);
        byte code = reply[1];
        if (code == 0 || RateBase % code != 0 || !ModelCatalog.SupportedModel.PollingRates.Contains(RateBase / code))
            throw new InvalidOperationException($"Unknown polling rate code 0x{code:X2}.");
        return RateBase / code;
    }

    /// <summary>Sets the polling rate and reads it back.</summary>
    public static async Task VerifyBandAsync(FrameExchanger device, int rate, CancellationToken ct)
    {
        await device.SendAsync(RateClass, RateCommand, [1, RateCode(rate)], ct).ConfigureAwait(false);
        int actual = await ReadBandAsync(device, ct).ConfigureAwait(false);
        if (actual != rate)
            throw new InvalidOperationException($"Polling rate reads back {actual} Hz, {rate} Hz was set.");
    }

    /// <summary>
    /// The stage table (mode 1, current stage, stage count, then 7 bytes a stage: index, X, Y
    /// big-endian, two unused). The rate is left at its default; the editor reads it on its own.
    /// </summary>
    public static async Task<PerformanceSettings> ReadProgramAsync(FrameExchanger device, CancellationToken ct)
    {
        DeviceModel2 model = ModelCatalog.SupportedModel;
        var request = new byte[3 + model.MaxStages * 7];
        request[0] = 1;
        byte[] reply = await ReadAsync(device, DpiClass, DpiCommand, request, 3, ct).ConfigureAwait(false);
        int count = reply[2];
        if (reply.Length < 3 + count * 7)
            throw new InvalidOperationException($"DPI reply of {reply.Length} bytes is short for {count} stages.");
        var state = new PerformanceSettings { CurrentStage = reply[1] };
        for (int i = 0; i < count; i++)
        {
            int slot = 3 + i * 7;
            state.Stages.Add(new DpiStage3
            {
                DpiX = ReportFrame.ReadUInt16BigEndian(reply.AsSpan(slot + 1)),
                DpiY = ReportFrame.ReadUInt16BigEndian(reply.AsSpan(slot + 3))
            });
        }

        state.Validate(model);
        return state;
    }

    /// <summary>Sends the stage table, then the program's polling rate.</summary>
    public static async Task UploadProgramAsync(FrameExchanger device, PerformanceSettings settings, CancellationToken ct)
    {
        int count = settings.Stages.Count;
        var payload = new byte[3 + count * 7];
        payload[0] = 1;
        payload[1] = (byte)settings.CurrentStage;
        payload[2] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            int slot = 3 + i * 7;
            payload[slot] = (byte)i;
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(slot + 1), (ushort)settings.Stages[i].DpiX);
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(slot + 3), (ushort)settings.Stages[i].DpiY);
        }

        await device.SendAsync(DpiClass, DpiCommand, payload, ct).ConfigureAwait(false);
        await device.SendAsync(RateClass, RateCommand, [1, RateCode(settings.PollingRate)], ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One colour frame of the effect (its first step; the lighting loop animates it from there),
    /// or a dark frame when lighting is off or at 0 %. The tree has no brightness-level command,
    /// so the brightness value itself is not sent.
    /// </summary>
    public static Task ApplyConfigurationAsync(FrameExchanger device, DeviceRole role, LightingSettings settings, CancellationToken ct)
    {
        int ledCount = LedCount(role);
        byte[] colors = settings.Enabled && settings.Brightness > 0
            ? ColorCalculator.BuildEffectFrames(settings, ledCount, 0)
            : new byte[ledCount * 3];
        return device.SendAsync(LedClass, LedCommand, DevicePowerMonitor.BuildLedPayload(ledCount, colors), ct);
    }

    /// <summary>
    /// Level 0 sends a dark frame. The tree has no brightness-level command, so a non-zero level
    /// sends nothing (false): the lighting loop's colour frames carry the light.
    /// </summary>
    public static async Task<bool> SetLevelAsync(FrameExchanger device, DeviceRole role, int level, CancellationToken ct)
    {
        if (level > 0)
            return false;
        int ledCount = LedCount(role);
        await device.SendAsync(LedClass, LedCommand, DevicePowerMonitor.BuildLedPayload(ledCount, new byte[ledCount * 3]), ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>No brightness read command is in the tree.</summary>
    public static Task<int> ReadLevelAsync(FrameExchanger device, DeviceRole role, CancellationToken ct) =>
        throw new NotSupportedException("No brightness read command is known for this device.");

    /// <summary>No smart-tracking command is in the tree.</summary>
    public static Task SetToggleAsync(FrameExchanger device, bool high, CancellationToken ct) =>
        throw new NotSupportedException("No smart-tracking command is known for this device.");

    // The dock has a fixed eight LEDs; a mouse reaches here only with its catalogue model.
    private static int LedCount(DeviceRole role) => role == DeviceRole.Dock ? DockLedCount : ModelCatalog.SupportedModel.LedCount;

    private static byte RateCode(int rate) => ModelCatalog.SupportedModel.PollingRates.Contains(rate)
        ? (byte)(RateBase / rate)
        : throw new ArgumentOutOfRangeException(nameof(rate));

    private static async Task<byte[]> ReadAsync(FrameExchanger device, byte control, byte op, byte[] request, int minLength, CancellationToken ct)
    {
        byte[] reply = await device.SendAsync(control, (byte)(op | ReadFlag), request, ct).ConfigureAwait(false);
        if (reply.Length < minLength)
            throw new InvalidOperationException($"Reply to 0x{control:X2}/0x{op | ReadFlag:X2} has {reply.Length} bytes.");
        return reply;
    }
}
