/*
 * Decides whether two discovered device records are the same device, and builds a storage key for
 * one. Both steps normalize identifiers first, prefer the UID and fall back to the MAC.
 */
using System.Linq;

namespace Devices;

/// <summary>Discovered Bluetooth device instance.</summary>
internal sealed record DeviceIdentity2(
    DeviceModel2 Model,
    string Uid,
    string Mac)
{
    public static string Normalize(string? value) =>
        new string((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());

    /// <summary>
    /// Rejects empty values and values made only of '0' or only of 'f'.
    /// </summary>
    private static bool IsMeaningful(string value) =>
        value.Length > 0
        && value.Any(static c => c != '0')
        && value.Any(static c => c != 'f');

    /// <summary>
    /// For example, "AA:BB:CC:DD:EE:FF" normalizes to the 12-digit "aabbccddeeff", which passes.
    /// </summary>
    private static bool IsHardwareAddress(string value) =>
        (value.Length == 8 || value.Length == 12)
        && value.All(Uri.IsHexDigit)
        && IsMeaningful(value);

    public bool MatchesIdentity(DeviceIdentity2 other)
    {
        if (Model.DeviceType != other.Model.DeviceType)
        {
            return false;
        }

        var uid = Normalize(Uid);
        var otherUid = Normalize(other.Uid);
        // If both UIDs are usable but differ, the result is false without checking the MAC.
        if (IsMeaningful(uid) && IsMeaningful(otherUid))
        {
            return uid == otherUid;
        }

        var mac = Normalize(Mac);
        var otherMac = Normalize(other.Mac);
        return IsHardwareAddress(mac) && IsHardwareAddress(otherMac) && mac == otherMac;
    }

    /// <summary>
    /// Returns a key of the form "Id_&lt;key&gt;_&lt;id&gt;", or null when neither UID nor MAC is
    /// usable; unlike matching, the MAC needs no hex check here.
    /// </summary>
    public string? ToKey()
    {
        var id = Normalize(Uid);
        if (!IsMeaningful(id))
        {
            id = Normalize(Mac);
        }

        if (!IsMeaningful(id))
        {
            return null;
        }

        return "Id_" + Model.Key + "_" + id;
    }
}
