/*
 * Grants time-limited authorization to two fixed VID/PID identity strings. RefreshExpiry opens a
 * window, and IsAuthorized requires both a known identity and an unexpired window.
 */
namespace App.Aula;

internal static class DeviceProtocol4
{
    /// <summary>
    /// This is a UTC tick deadline, accessed through Interlocked so that threads see whole 64-bit
    /// values. It stays zero until the first refresh, so nothing is authorized before then.
    /// </summary>
    private static long expiryTicks;

    private static string MainIdentityKey => $"VID_{ProtocolConstants.MainVendorId:X4}&PID_{ProtocolConstants.MainProductId:X4}";

    private static string QueryIdentityKey => $"VID_{ProtocolConstants.QueryVendorId:X4}&PID_{ProtocolConstants.QueryProductId:X4}";

    public static void RefreshExpiry()
    {
        var expiry = DateTime.UtcNow.AddMilliseconds(ProtocolConstants.ExpiryMilliseconds).Ticks;
        Interlocked.Exchange(ref expiryTicks, expiry);
    }

    public static bool IsAuthorized(string identity)
    {
        if (IsKnownIdentity(identity))
        {
            return DateTime.UtcNow.Ticks < Interlocked.Read(ref expiryTicks);
        }

        return false;
    }

    public static bool IsKnownIdentity(string identity)
    {
        return string.Equals(identity, MainIdentityKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(identity, QueryIdentityKey, StringComparison.OrdinalIgnoreCase);
    }
}
