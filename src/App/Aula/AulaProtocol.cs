/*
 * Talks a 20-byte HID report protocol with two known keyboard models. It builds the query and
 * status requests, checks reply frames, and parses either a model identity or a battery reading.
 * BatteryProbe runs one exchange under a single 3000 ms budget. It first queries until a model
 * frame arrives. Then, if more than 200 ms remain, it pauses 200 ms and sends the status request
 * until a battery frame arrives.
 */
using System.Threading;

namespace App.Aula;

internal sealed record DeviceModel2(string Key, string DisplayName, string Identity);

internal static class AulaProtocol {
    public static readonly DeviceModel2 PrimaryKeyboard = new DeviceModel2("f99-keyboard-uf1m-4k", "F99 键盘（UF1M 4K）", "A3A5130401080170FF01606B");
    public static readonly DeviceModel2 SecondaryKeyboard = new DeviceModel2("f99-keyboard-uf1m-8k-wireless", "F99 键盘（UF1M 8K 无线）", "A3A5130501080170FF0160FF");
    public const int VendorId = 0x3554;
    public const int ProductId = 0xFA09;
    public const int ReportLength = 20;
    public const int TimeoutMs = 3000;
    public const int ShortReadLimit = 200;
    public const byte ReportId = 19;
    public const string PluginKey = "aula-2.4g-plugin";
    public const string ProfileKey = "f99-keyboard-13";

    public static bool IsSupportedDevice(int vendorId, int productId) {
        return vendorId == VendorId && productId == ProductId;
    }

    /// <summary>
    /// Only vendor page 0xFF02 with usage 0x0002, numbered reports, and input and output reports of
    /// exactly ReportLength bytes pass. FindDevices passes 0 for page and usage when the vendor
    /// collection is missing, so such devices fail here.
    /// </summary>
    public static bool IsValidHandshake(int usagePage, int usage, bool reportsUseId, bool hasInput, int inputLength, bool hasOutput, int outputLength) {
        return usagePage == 0xFF02 && usage == 0x0002
                                && reportsUseId
                                && hasInput
                                && hasOutput
                                && inputLength == ReportLength
                                && outputLength == ReportLength;
    }

    /// <summary>
    /// Command 0x05 at index 1 is the command TryParseModel expects echoed back in the reply.
    /// </summary>
    public static byte[] BuildQueryPacket() {
        byte[] packet = new byte[ReportLength];
        packet[0] = ReportId;
        packet[1] = 0x05;
        packet[2] = 0x01;
        packet[8] = 0x19;
        return packet;
    }

    public static byte[] BuildStatusPacket() {
        byte[] packet = new byte[ReportLength];
        packet[0] = ReportId;
        packet[1] = 0x4A;
        packet[2] = 0x01;
        return packet;
    }

    /// <summary>
    /// Byte 4's low nibble must lie between minLength and 14. For example, 0x36 gives 6 and passes
    /// for a model frame, while 0x35 gives 5 and is rejected.
    /// </summary>
    private static bool IsValidFrame(ReadOnlySpan<byte> frame, byte command, int minLength) {
        return frame.Length == ReportLength
               && frame[0] == ReportId
               && frame[1] == command
               && frame[2] == 0x01
               && frame[3] == 0x00
               && (frame[4] & 0x0F) >= minLength
               && (frame[4] & 0x0F) <= 0x0E;
    }

    /// <summary>
    /// Any well-formed model frame returns true. model stays null when the identity matches neither
    /// keyboard, and the caller still counts that as model evidence.
    /// </summary>
    public static bool TryParseModel(ReadOnlySpan<byte> frame, out DeviceModel2? model) {
        model = null;
        if (!IsValidFrame(frame, 0x05, 6)) {
            return false;
        }

        // The identity is the twelve bytes from offset 5 as upper-case hex, compared against each
        // model's Identity string.
        string identity = Convert.ToHexString(frame.Slice(5, 12));
        model = identity == PrimaryKeyboard.Identity ? PrimaryKeyboard : identity == SecondaryKeyboard.Identity ? SecondaryKeyboard : null;
        return true;
    }

    /// <summary>
    /// A byte 5 above 100 rejects the frame and leaves percent at -1. Charging means byte 6's high
    /// nibble equals 1, so 0x1F means charging and 0x20 does not.
    /// </summary>
    public static bool TryParseBattery(ReadOnlySpan<byte> frame, out int percent, out bool charging) {
        percent = -1;
        charging = false;
        if (!IsValidFrame(frame, 0x4A, 2) || frame[5] > 100) {
            return false;
        }

        percent = frame[5];
        charging = ((frame[6] >> 4) & 0x0F) == 1;
        return true;
    }
}

internal sealed record BatteryReport2(bool HasModelEvidence, DeviceModel2? Model, int? Percent = null, bool Charging = false);

internal sealed record HidCandidate(string PhysicalKey, string Path, Func<IRequestSession>? Open);

internal static class BatteryProbe {
    public static BatteryReport2 ReadModel(IRequestSession channel, Func<long> clock, Action<int, CancellationToken> delay, Action onBegin, CancellationToken cancellation,
                      Action<byte[]> onPacket, Action<byte[]> onResponse, Action<DeviceModel2?>? identified = null) {
        long start = clock();
        cancellation.ThrowIfCancellationRequested();
        onBegin();
        channel.Open();
        Send(AulaProtocol.BuildQueryPacket());
        DeviceModel2? model = null;
        while (Remaining() > 0) {
            cancellation.ThrowIfCancellationRequested();
            byte[]? response = channel.Receive(Math.Min(100, Remaining()), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // A reply arriving just as the budget ends is dropped unparsed, and the result is
            // (false, null).
            if (Remaining() == 0) {
                return new(false, null);
            }

            if (response == null) {
                continue;
            }

            onResponse(response);
            if (!AulaProtocol.TryParseModel(response, out model)) {
                continue;
            }

            identified?.Invoke(model);
            if (model != null) {
                break;
            }

            // A valid but unrecognized identity ends the probe at once, with model evidence but no
            // model.
            return new(true, null);
        }

        if (model == null) {
            return new(false, null);
        }

        // There is too little time for the pause plus a status exchange. For example, a model seen
        // at 2850 ms elapsed leaves 150 ms, so no battery is read.
        if (Remaining() <= AulaProtocol.ShortReadLimit) {
            return new(true, model);
        }

        delay(AulaProtocol.ShortReadLimit, cancellation);
        if (Remaining() == 0) {
            return new(true, model);
        }

        Send(AulaProtocol.BuildStatusPacket());
        while (Remaining() > 0) {
            cancellation.ThrowIfCancellationRequested();
            byte[]? response = channel.Receive(Math.Min(100, Remaining()), cancellation);
            cancellation.ThrowIfCancellationRequested();
            if (Remaining() == 0) {
                return new(true, model);
            }

            if (response == null) {
                continue;
            }

            onResponse(response);
            // A model frame that differs from the first one, including an unrecognized one (null),
            // takes precedence and is returned without a battery reading.
            if (AulaProtocol.TryParseModel(response, out DeviceModel2? reported) && reported != model) {
                identified?.Invoke(reported);
                return new(true, reported);
            }

            if (AulaProtocol.TryParseBattery(response, out int percent, out bool charging)) {
                return new(true, model, percent, charging);
            }
        }

        return new(true, model);

        // Time left of the 3000 ms budget, clamped to 0–3000. For example, start 1000 and clock
        // 2500 give 1500.
        int Remaining() {
            return (int)Math.Clamp(AulaProtocol.TimeoutMs - (clock() - start), 0L, AulaProtocol.TimeoutMs);
        }

        void Send(byte[] packet) {
            cancellation.ThrowIfCancellationRequested();
            onBegin();
            channel.Send(packet);
            onPacket(packet);
        }
    }
}
