using System;
using DeviceCatalog;

namespace Protocol;

/// <summary>
/// The report-8 (17-byte) protocol of the Eweadn receivers and mice: requests are report 8, a code
/// and its payload, with a last byte that brings the sum of the bytes to 0x55; a reply echoes the
/// code at byte 1 with 0 at byte 2. Code 1 asks for the model (type, family and mode at bytes
/// 10-12), code 3 for the link (byte 6 is 1 when linked), code 4 for the battery (percent at byte
/// 6, charging flag at byte 7). The same exchanges are used for these devices in
/// DeviceIdentifier.ProbeSony.
/// </summary>
internal static class SupportedDevices
{
    internal const int ReportLength = 17;

    internal static bool IsSupported(int vendorId, int productId) => Eweadn.IsSupported(vendorId, productId);

    /// <summary>
    /// An interface that carries the 17-byte report 8 both ways (lengths include the id byte).
    /// </summary>
    internal static bool IsCandidateDevice(string path, int maxInputLength, int maxOutputLength)
        => maxInputLength == ReportLength && maxOutputLength == ReportLength;

    internal static byte[] BuildRequest(byte code, byte[]? payload)
    {
        byte[] prefix = new byte[2 + (payload?.Length ?? 0)];
        prefix[0] = 8;
        prefix[1] = code;
        payload?.CopyTo(prefix, 2);
        return ReportLocator.BuildChecksummedPacket(ReportLength, 0x55, prefix);
    }

    /// <summary>
    /// The model request carries four random bytes after the 8 at offset 5.
    /// </summary>
    internal static byte[] BuildModelRequest()
    {
        byte[] nonce = new byte[4];
        Random.Shared.NextBytes(nonce);
        return BuildRequest(1, [0, 0, 0, 8, nonce[0], nonce[1], nonce[2], nonce[3]]);
    }

    internal static byte[] BuildBatteryRequest() => BuildRequest(4, null);

    internal static bool IsReply(byte[] reply, byte code) => reply.Length >= 3 && reply[1] == code && reply[2] == 0;

    /// <summary>
    /// The reply to a request: it echoes the code, and for codes 1, 3 and 4 byte 5 must be exactly
    /// 8, at least 1, or at least 2.
    /// </summary>
    internal static bool IsAcceptedReply(byte[] reply, byte code)
        => IsReply(reply, code) && (code != 1 || reply[5] == 8) && (code != 3 || reply[5] >= 1) && (code != 4 || reply[5] >= 2);

    /// <summary>
    /// A battery reply with a percent above 100 is refused. The charging byte is 1 for charging;
    /// other values count as not charging.
    /// </summary>
    internal static bool TryParseBattery(byte[] reply, out int percent, out bool charging, out byte chargingByte)
    {
        percent = -1;
        charging = false;
        chargingByte = 0;
        if (reply.Length < 8 || !IsReply(reply, 4) || reply[6] > 100)
        {
            return false;
        }
        percent = reply[6];
        chargingByte = reply[7];
        charging = chargingByte == 1;
        return true;
    }

    /// <summary>
    /// The button-code table that names product 62741 in mode 3 is not in the tree, so every lookup
    /// gives the default code and MapKnownLayout goes on to its fixed table; the two name look-ups
    /// are then never reached.
    /// </summary>
    internal static ButtonCode FindButtonCode(byte type, byte family) => default;

    internal static string ButtonModelKey(ButtonCode code) => throw new NotSupportedException();

    internal static string ButtonModelName(ButtonCode code) => throw new NotSupportedException();
}
