using DeviceProfiles;

namespace App.Battery.Protocol;

/// <summary>
/// Commands for the Razer Cobra HyperSpeed (VID 0x1532, PID 0x00DA wired / 0x00DB wireless).
/// Every command goes through MouseDevice's report exchange (90-byte ReportFrame, preamble,
/// rolling sequence, status polling); one client lives for one opened device.
/// </summary>
public sealed class CobraClient
{
    public const ushort WiredProductId = 0x00DA;
    public const ushort WirelessProductId = 0x00DB;

    // Command class and sub-command pairs of the same Razer report protocol: the DPI stage table
    // and the sleep timer as MouseDevice sends them, the per-LED colour frame as
    // DevicePowerMonitor.SetLedColorsAsync sends it.
    private const byte DpiClass = 4, DpiCommand = 6;
    private const byte SleepClass = 7, SleepCommand = 3;
    private const byte LedClass = 0x0F, LedCommand = 0x03;

    private readonly MouseDevice _device;

    // Both product ids resolve to the same catalogue model (LED count, DPI range, stage count).
    private readonly DeviceModel2 _model = ModelCatalog.SupportedModel;

    public CobraClient(HidDeviceBase transport)
    {
        _device = new MouseDevice(transport);
    }

    /// <summary>Writes the whole stage table with the config's own current stage.</summary>
    public Task WriteProfile(DpiConfig config, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config);
        return SendDpiStages(config, config.CurrentStage, cancellationToken);
    }

    /// <summary>
    /// The active stage travels in the stage-table command, so the table is sent again with
    /// <paramref name="stage"/> (1-based) as the current one.
    /// </summary>
    public Task SetCurrentStage(DpiConfig config, int stage, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(config);
        return SendDpiStages(config, stage, cancellationToken);
    }

    /// <summary>
    /// Applies the stored profile: DPI stages, polling rate, sleep timer, then the static colour,
    /// or a dark frame when lighting is off or at 0 %. The tree has no brightness-level command,
    /// so the brightness value itself (and the last non-zero one) is not sent.
    /// </summary>
    public async Task ApplyDpi(DeviceProfile2 profile, int? lastNonZeroBrightnessPercent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        await WriteProfile(profile.DpiConfig, cancellationToken).ConfigureAwait(false);
        // Both PollingRate2 enums hold the rate in hertz.
        await _device.SetPollingRateAsync((DeviceProfiles.PollingRate2)(int)profile.PollingRate, cancellationToken).ConfigureAwait(false);
        await SetSleepSeconds(profile.SleepSeconds, cancellationToken).ConfigureAwait(false);
        bool lit = profile.LightingEnabled && profile.BrightnessPercent > 0;
        await SetStaticColor(lit ? profile.StaticColor : default, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>One colour frame with the same colour on every LED of the model.</summary>
    public Task SetStaticColor(RgbColor color, CancellationToken cancellationToken)
    {
        int ledCount = _model.LedCount;
        var data = new byte[5 + ledCount * 3];
        data[4] = (byte)(ledCount - 1);
        for (int led = 0; led < ledCount; led++)
        {
            data[5 + led * 3] = color.R;
            data[6 + led * 3] = color.G;
            data[7 + led * 3] = color.B;
        }

        return _device.SendAsync(LedClass, LedCommand, data, cancellationToken);
    }

    /// <summary>The sleep command carries seconds as a big-endian 16-bit value.</summary>
    private Task SetSleepSeconds(int seconds, CancellationToken cancellationToken)
    {
        if (seconds is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(seconds));
        }

        var payload = new byte[2];
        ReportFrame.WriteUInt16BigEndian(payload, (ushort)seconds);
        return _device.SendAsync(SleepClass, SleepCommand, payload, cancellationToken);
    }

    /// <summary>
    /// MouseDevice's stage-table layout (mode, current stage, stage count, then 7 bytes a stage:
    /// index, X, Y big-endian, two unused) for 1 to MaxStages stages within the model's DPI range.
    /// </summary>
    private Task SendDpiStages(DpiConfig config, int currentStage, CancellationToken cancellationToken)
    {
        List<DpiStage2> stages = config.Stages ?? [];
        int count = stages.Count;
        if (count < 1 || count > _model.MaxStages || currentStage < 1 || currentStage > count)
        {
            throw new ArgumentOutOfRangeException(nameof(config));
        }

        var payload = new byte[3 + count * 7];
        payload[0] = config.Mode;
        payload[1] = (byte)currentStage;
        payload[2] = (byte)count;
        for (int i = 0; i < count; i++)
        {
            DpiStage2 stage = stages[i] ?? throw new ArgumentException(null, nameof(config));
            if (stage.X < _model.MinDpi || stage.X > _model.MaxDpi || stage.Y < _model.MinDpi || stage.Y > _model.MaxDpi)
            {
                throw new ArgumentOutOfRangeException(nameof(config), $"DPI {stage.X}x{stage.Y} is outside {_model.MinDpi}-{_model.MaxDpi}.");
            }

            int slot = 3 + i * 7;
            payload[slot] = (byte)i;
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(slot + 1), (ushort)stage.X);
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(slot + 3), (ushort)stage.Y);
        }

        return _device.SendAsync(DpiClass, DpiCommand, payload, cancellationToken);
    }
}
