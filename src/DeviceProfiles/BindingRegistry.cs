/*
 * Assigns stable device identifiers to observed device requests and keeps them in a key-indexed
 * registry that MergeBindings can seed from earlier bindings. ReconcileRequests runs its passes in
 * a fixed order: it reuses or creates a binding per unique key, splits off observations that must
 * stay independent, joins wired and wireless bindings of one model whose normalized serials agree,
 * and then splits again any shared identifier whose members conflict. Identifiers come from
 * Anchor, a truncated SHA-256 of text built from the key and serial, so the same text always
 * hashes to the same identifier. Every pass reads and rewrites the same dictionary, so later
 * passes see the results of earlier ones.
 */
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace DeviceProfiles;

/// <summary>
/// Keeps stable device identifiers for observed device requests. Wired and wireless observations of one model
/// share an identifier when their serials explain them as the same device; ambiguous ones are split apart.
/// </summary>
internal sealed class BindingRegistry
{
    /// <summary>
    /// Keys compare case-insensitively, so "Pad1" and "pad1" resolve to one binding.
    /// </summary>
    private readonly Dictionary<string, DeviceBinding> _identities = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<DeviceBinding> Bindings => _identities.Values;

    internal void Forget(string key) => _identities.Remove(key);

    public void MergeBindings(IEnumerable<DeviceBinding> identities)
    {
        // Only bindings with a non-blank key and an identifier carrying the prefix that Anchor
        // produces are imported. Each one overwrites any current binding with that key and has its
        // serial normalized again.
        foreach (var previous in identities.Where(i => !string.IsNullOrWhiteSpace(i.Key)
                 && i.DeviceId.StartsWith(StringTable.Vl(), StringComparison.Ordinal)))
            _identities[previous.Key] = previous with { Serial = NormalizeSerial(previous.Serial) };
    }

    public Dictionary<string, string> ReconcileRequests(IEnumerable<DeviceRequest> observations,
        Func<ushort, string, bool>? requireIndependent = null)
    {
        // Duplicate keys in one batch collapse to their first occurrence, compared
        // case-insensitively.
        var unique = observations.DistinctBy(o => o.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        foreach (var item in unique)
        {
            var serial = NormalizeSerial(item.Serial);
            // A stored binding is kept when the model matches and the serials do not contradict.
            // An unknown serial on either side counts as agreement, and a newly seen serial
            // replaces the stored one. Otherwise a fresh identifier is hashed from the key and
            // serial.
            if (_identities.TryGetValue(item.Key, out var previous) && previous.Model == item.Model
                && (serial is null || previous.Serial is null || previous.Serial == serial))
            {
                _identities[item.Key] = previous with { Serial = serial ?? previous.Serial };
                continue;
            }
            _identities[item.Key] = new(item.Key, item.Model, item.Wired, Anchor(item.Key + "|installed|" + serial),
                serial);
        }

        // When the callback marks an observation as independent, it gets an identifier of its own
        // if any other binding, in or out of this batch, shares its identifier. The serial is
        // dropped so that later serial matching skips it.
        foreach (var o in unique.Where(o => requireIndependent?.Invoke(o.Model, o.Key) == true))
        {
            var item = _identities[o.Key];
            if (_identities.Values.Any(existing => existing.Key != o.Key && existing.DeviceId == item.DeviceId))
                _identities[o.Key] = item with
                { DeviceId = Anchor(o.Key + "|not-independent"), Serial = null };
        }

        // The remaining observations are handled per model, and independent ones are also excluded
        // from every registry-wide search below.
        foreach (var sameModel in unique.Where(o => requireIndependent?.Invoke(o.Model, o.Key) != true)
                     .GroupBy(o => o.Model))
        {
            var bindings = sameModel.Select(o => _identities[o.Key]).ToArray();
            foreach (var sameSerial in bindings.Where(b => b.Serial != null).GroupBy(b => b.Serial))
            {
                // A serial seen on two wired or two wireless bindings cannot identify one device,
                // so that serial group is left alone.
                if (sameSerial.Count(b => b.Wired) > 1 || sameSerial.Count(b => !b.Wired) > 1) continue;
                ShareDeviceId([.. sameSerial]);
                foreach (var claimant in sameSerial)
                {
                    // Peers are sought across the whole registry, not just this batch, and are
                    // joined only when they all already share one identifier. With no peers the
                    // distinct count is zero and nothing is joined.
                    var peers = _identities.Values.Where(existing => existing.Model == claimant.Model
                        && existing.Wired != claimant.Wired && existing.Serial == claimant.Serial
                        && requireIndependent?.Invoke(existing.Model, existing.Key) != true).ToArray();
                    if (peers.Select(p => p.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                        ShareDeviceId(peers.Append(_identities[claimant.Key]).ToArray());
                }
            }

            var wired = bindings.Where(b => b.Wired).ToArray();
            var wireless = bindings.Where(b => !b.Wired).ToArray();
            // Exactly one wired and one wireless observation of the model with compatible serials
            // are treated as one device.
            if (wired.Length == 1 && wireless.Length == 1 && SamePath(wired[0], wireless[0]))
            {
                ShareDeviceId([wired[0], wireless[0]]);
            }
            else if (bindings.Length == 1)
            {
                // A lone observation joins registry bindings on the other transport only when
                // three things hold: its own transport holds a single identifier for this model,
                // the counterparts agree on one identifier, and all their serials are compatible.
                var target = _identities[bindings[0].Key];
                var counterparts = _identities.Values.Where(existing => existing.Model == target.Model
                    && existing.Wired != target.Wired
                    && requireIndependent?.Invoke(existing.Model, existing.Key) != true).ToArray();
                var sameSide = _identities.Values
                    .Where(existing => existing.Model == target.Model && existing.Wired == target.Wired)
                    .Where(existing => requireIndependent?.Invoke(existing.Model, existing.Key) != true)
                    .Select(existing => existing.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                if (sameSide == 1
                    && counterparts.Select(p => p.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                    && counterparts.All(p => SamePath(target, p)))
                    ShareDeviceId(counterparts.Append(target).ToArray());
            }

            // Identifiers shared by conflicting serials or by two devices on one transport are split again.
            foreach (var sameDevice in sameModel.Select(o => _identities[o.Key]).GroupBy(b => b.DeviceId).ToArray())
            {
                var members = sameDevice.ToArray();
                var conflictingSerials = members.Where(b => b.Serial != null).Select(b => b.Serial).Distinct()
                    .Count() > 1;
                var duplicateTransport = members.Count(b => b.Wired) > 1 || members.Count(b => !b.Wired) > 1;
                // crowdedModel uses the batch-wide transport counts for this model, so a group of
                // two can be split even when it has one wired and one wireless member.
                var crowdedModel = wired.Length > 1 || wireless.Length > 1;
                // A group counts as explained when every member shares one serial and the batch
                // has exactly one wired and one wireless binding with it. For example, a wired and
                // a wireless binding with serial AB1234, plus an extra wired one without a serial,
                // stay joined.
                var explainedPair = members.All(b => b.Serial != null)
                    && members.Select(b => b.Serial).Distinct().Count() == 1
                    && bindings.Count(b => b.Serial == members[0].Serial && b.Wired) == 1
                    && bindings.Count(b => b.Serial == members[0].Serial && !b.Wired) == 1;
                duplicateTransport |= crowdedModel && members.Length > 1 && !explainedPair;
                if (!conflictingSerials && !duplicateTransport) continue;
                foreach (var member in members)
                {
                    // Mixing the old identifier into the hash gives each split member a new
                    // identifier, and these differ from one another because the keys differ.
                    // Bindings outside this batch that held the old identifier keep it.
                    _identities[member.Key] = member with
                    {
                        DeviceId = Anchor(member.Key + "|installed|" + member.Serial + StringTable.aly() +
                            member.DeviceId)
                    };
                }
            }
        }

        // The result maps each unique key of the batch to its final identifier.
        return unique.ToDictionary(o => o.Key, o => _identities[o.Key].DeviceId, StringComparer.OrdinalIgnoreCase);
    }

    private void ShareDeviceId(DeviceBinding[] bindings)
    {
        if (bindings.Length < 2) return;
        // Because false sorts before true, a wireless binding's identifier wins and ties are
        // broken by key. For example, wired "A" and wireless "b" both take the identifier of "b".
        var anchor = bindings.OrderBy(i => i.Wired).ThenBy(i => i.Key, StringComparer.OrdinalIgnoreCase).First()
            .DeviceId;
        foreach (var binding in bindings)
        {
            // The current stored binding is re-read so that only DeviceId changes and serials set
            // by earlier passes are kept.
            var installed = _identities[binding.Key];
            _identities[binding.Key] = installed with { DeviceId = anchor };
        }
    }

    /// <summary>
    /// An unknown serial on either side counts as compatible.
    /// </summary>
    private static bool SamePath(DeviceBinding a, DeviceBinding b) =>
        a.Serial == null || b.Serial == null || a.Serial == b.Serial;

    /// <summary>
    /// The identifier is the prefix plus the first 24 uppercase hex characters (96 bits) of the
    /// SHA-256 of the UTF-8 text.
    /// </summary>
    private static string Anchor(string text) => StringTable.Vl() + Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..24];

    internal static string? NormalizeSerial(string? serial)
    {
        // A null serial falls back to a table string before it is trimmed and upper-cased. Values
        // of 6 to 32 letters, digits, '-' or '_' with at least three distinct characters survive,
        // so " ab-12c " becomes "AB-12C" while "AAAAAA" yields null.
        var value = (serial ?? StringTable.hx()).Trim().ToUpperInvariant();
        if (value.Length < 6 || value.Length > 32 || value.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_') || value.Distinct().Count() < 3) return null;

        // Empty/zero/placeholder hardware identifiers are common across otherwise unrelated devices.
        return value is "00000000000000000000000000000000" or "WALTERISTHEBEST" or "DESKTOPXXXXXXXXXXXXXXXXXXXX"
            ? null : value;
    }

    internal sealed record DeviceRequest(string Key, ushort Model, bool Wired, string? Serial = null);

    internal sealed record DeviceBinding(string Key, ushort Model, bool Wired, string DeviceId, string? Serial);
}
