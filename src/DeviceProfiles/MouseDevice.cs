/*
 * Encodes mouse settings into command frames and exchanges them with the device over an HID
 * transport. ApplySettingsAsync runs the four setters in a fixed order. Each setter validates its
 * input, builds a payload and calls SendAsync. SendWithResponseAsync stamps each frame with a
 * rolling sequence number and polls for the matching reply. The sequence counter is unsynchronized
 * instance state, so calls on one instance must not overlap; DeviceSession serializes them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Battery.Protocol;
using Localization;

namespace DeviceProfiles;

public sealed class MouseDevice
{
    public const ushort VendorId = 0x153A;

    public const ushort PrimaryReportId = 0x00E6;

    public const ushort SecondaryReportId = 0x00E5;

    public const string ModelName = "razer-viper-v4-pro";

    private static readonly TimeSpan ResponseDelay = TimeSpan.FromMilliseconds(12);

    private readonly HidDeviceBase _transport;

    /// <summary>
    /// Starts at 31, the top of the 0–31 range that NextSequence cycles through, so the first frame
    /// carries 31 and the next carries 0.
    /// </summary>
    private byte _sequence = 0x1F;

    public MouseDevice(HidDeviceBase transport)
    {
        _transport = transport ?? throw new ArgumentNullException(StringTable.aLc());
    }

    /// <summary>
    /// Stops at the first failing step; settings already sent stay applied on the device.
    /// </summary>
    public async Task ApplySettingsAsync(DeviceProfile2 profile, CancellationToken cancellationToken = default(CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(profile, StringTable.btG());
        await SetDpiStagesAsync(profile.DpiConfig, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await SetPollingRateAsync(profile.PollingRate, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await SetSleepTimerAsync(profile.SleepMinutes, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await SetLowPowerThresholdAsync(profile.LowPowerThresholdPercent, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    public Task SetDpiStagesAsync(DpiSettings dpiSettings, CancellationToken cancellationToken = default(CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(dpiSettings, StringTable.aLD());
        // A null Stages list also fails here, because null never equals 5; CurrentStage is
        // 1-based.
        if (dpiSettings.Stages?.Count != 5 || dpiSettings.CurrentStage < 1 || dpiSettings.CurrentStage > 5)
        {
            throw new ArgumentOutOfRangeException(StringTable.aLD());
        }

        // Three header bytes, then five 7-byte stage records (3 + 5 × 7 = 38); the last two bytes
        // of each record stay zero.
        byte[] payload = new byte[38];
        payload[0] = 1;
        payload[1] = (byte)dpiSettings.CurrentStage;
        payload[2] = 5;
        for (int i = 0; i < 5; i++)
        {
            DpiStage2 stage = dpiSettings.Stages[i] ?? throw new ArgumentException(StringTable.aLd(), StringTable.aLD());
            if (stage.HorizontalDpi is < 100 or > 50000 || stage.VerticalDpi is < 100 or > 50000)
            {
                throw new ArgumentOutOfRangeException(StringTable.aLD());
            }

            // Example: stage index 2 starts at 3 + 14 = 17, with horizontal DPI big-endian at
            // 18–19 and vertical DPI at 20–21.
            int offset = 3 + i * 7;
            payload[offset] = (byte)i;
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(offset + 1), (ushort)stage.HorizontalDpi);
            ReportFrame.WriteUInt16BigEndian(payload.AsSpan(offset + 3), (ushort)stage.VerticalDpi);
        }

        return SendAsync(4, 6, payload, cancellationToken);
    }

    public Task SetPollingRateAsync(PollingRate2 pollingRate, CancellationToken cancellationToken = default(CancellationToken))
    {
        byte rateCode;
        // The code equals 8000 divided by the rate, e.g. 1000 Hz → 8 and 125 Hz → 64.
        switch (pollingRate)
        {
            case PollingRate2.Hz125:
                rateCode = 64;
                break;
            case PollingRate2.Hz500:
                rateCode = 16;
                break;
            case PollingRate2.Hz1000:
                rateCode = 8;
                break;
            case PollingRate2.Hz2000:
                rateCode = 4;
                break;
            case PollingRate2.Hz4000:
                rateCode = 2;
                break;
            case PollingRate2.Hz8000:
                rateCode = 1;
                break;
            default:
                throw new ArgumentOutOfRangeException(StringTable.aLE());
        }

        return SendAsync(0, 64, new byte[2] { 1, rateCode }, cancellationToken);
    }

    public Task SetSleepTimerAsync(int minutes, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (minutes is < 1 or > 15)
        {
            throw new ArgumentOutOfRangeException(StringTable.aLe());
        }

        // Sent as a big-endian 16-bit count of seconds: 15 minutes = 900 = 0x0384 → bytes 3, 132.
        int seconds = minutes * 60;
        return SendAsync(7, 3, new byte[2]
        {
            (byte)(seconds >> 8),
            (byte)seconds
        }, cancellationToken);
    }

    public Task SetLowPowerThresholdAsync(int percent, CancellationToken cancellationToken = default(CancellationToken))
    {
        if (percent is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(StringTable.aLF());
        }

        // Scales 1–100 onto 3–255 with halves rounded up, e.g. 50 → 127.5 → 128; the range check
        // keeps the checked cast from overflowing.
        byte b = checked((byte)Math.Round((double)percent * 255.0 / 100.0, MidpointRounding.AwayFromZero));
        return SendAsync(7, 1, new byte[1] { b }, cancellationToken);
    }

    internal async Task SendAsync(byte commandClass, byte subCommand, byte[] payload, CancellationToken cancellationToken)
    {
        // This fixed class 0, subcommand 132 frame precedes every command and waits for its own
        // reply, so each setter costs two round trips.
        await SendWithResponseAsync(0, 132, new byte[2], cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await SendWithResponseAsync(commandClass, subCommand, payload, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    private async Task SendWithResponseAsync(byte commandClass, byte subCommand, byte[] payload, CancellationToken cancellationToken)
    {
        byte sequence = NextSequence();
        byte[] frame = ReportFrame.BuildFrame(commandClass, subCommand, payload);
        frame[1] = sequence;
        ReportFrame.Seal(frame);
        await _transport.WriteAsync(frame, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Up to 12 polls, each after a 12 ms delay, so a missing reply times out after at least
        // about 144 ms.
        for (int i = 0; i < 12; i++)
        {
            await Task.Delay(ResponseDelay, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            byte[] reply = await _transport.ReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // Replies of the wrong length, or for another sequence, class or subcommand, are
            // skipped but still use up a poll.
            if (reply.Length != 90 || reply[1] != sequence || reply[6] != commandClass || reply[7] != subCommand)
            {
                continue;
            }

            if (!ReportFrame.VerifyChecksum(reply))
            {
                throw new InvalidOperationException(StringTable.btg());
            }

            // Status 1 keeps polling, status 2 is success, and any other value throws with the
            // status in the message.
            switch (reply[0])
            {
                case 1:
                    break;
                case 2:
                    return;
                default:
                    throw new InvalidOperationException($"{StringTable.btH()}{reply[0].ToString(StringTable.aBN())}{StringTable.Lk()}");
            }
        }

        throw new TimeoutException(StringTable.bth());
    }

    private byte NextSequence()
    {
        byte result = _sequence;
        // Masking with 31 wraps 31 back to 0.
        _sequence = (byte)((_sequence + 1) & 31);
        return result;
    }
}
