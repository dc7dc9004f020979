using System.Collections.Concurrent;

namespace Protocol;

/// <summary>
/// Remembers the XInput NonRoamableIds claimed by legacy Flydigi sessions.
/// </summary>
internal static class ClaimedIdStore
{
    /// <summary>
    /// A static set shared by every registry, keyed case-insensitively. The byte value is unused,
    /// so the dictionary serves as a concurrent set.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _claims = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the single active id that is not claimed yet, or null when there is none or more than one.
    /// </summary>
    public static string? SelectSingleClaimedId(IEnumerable<string> activeClaimIds)
    {
        // Blank and duplicate ids are dropped first, so the same id repeated in different case
        // counts once.
        string[] candidates = activeClaimIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(id => !IsClaimed(id))
            .Take(2)
            .ToArray();

        return candidates.Length == 1 ? candidates[0] : null;
    }

    /// <summary>
    /// Blank ids are ignored, so clearing a device's empty claim is harmless. Claiming twice has no
    /// extra effect.
    /// </summary>
    public static void ClaimId(string? claimId)
    {
        if (!string.IsNullOrWhiteSpace(claimId))
        {
            _claims[claimId] = 0;
        }
    }

    public static bool IsClaimed(string? claimId)
    {
        return !string.IsNullOrWhiteSpace(claimId) && _claims.ContainsKey(claimId);
    }

    /// <summary>
    /// Releasing a blank or unknown id does nothing.
    /// </summary>
    public static void ReleaseId(string? claimId)
    {
        if (!string.IsNullOrWhiteSpace(claimId))
        {
            _ = _claims.TryRemove(claimId, out _);
        }
    }

    internal static void ReleaseAll()
    {
        _claims.Clear();
    }
}
