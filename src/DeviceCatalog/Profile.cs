/*
 * Identifies devices through a request and reply exchange, then turns their transient physical
 * keys into stable channel keys. ReceiverKeyCache.AwaitIdentity sends a seed payload through
 * caller-supplied delegates and reads until TryParseFrame accepts a frame, which yields a
 * DeviceIdentity2. Resolve maps a physical key to a compound UID made of UidPrefix and the
 * UniqueId, and keeps that mapping until a non-F1 identity is reported or Prune drops the key.
 * ReceiverKeyMapper.MapKeys takes a batch of KeyRecord observations and pairs devices of the two
 * supported product IDs under one shared receiver key. Both classes keep per-key state across
 * calls in case-insensitive dictionaries, so callers must pass the same key strings on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#pragma warning disable 1591

namespace DeviceCatalog;

/// <summary>
/// Value-equal identity parsed from a device reply: two bytes and a UniqueId that is null when the
/// reply's four ID bytes were all 0 or all 255.
/// </summary>
internal readonly struct DeviceIdentity2 : IEquatable<DeviceIdentity2>
{
    private readonly byte _cid;
    private readonly byte _mid;
    private readonly string _uniqueId;
    public DeviceIdentity2(byte Cid, byte Mid, string UniqueId)
    {
        _cid = Cid;
        _mid = Mid;
        _uniqueId = UniqueId;
    }
    public byte Cid { get => _cid; init => _cid = value; }
    public byte Mid { get => _mid; init => _mid = value; }
    public string UniqueId { get => _uniqueId; init => _uniqueId = value; }
    /// <summary>
    /// True only for Cid 1 and Mid 8 with a UniqueId present. A matching Cid and Mid with a null
    /// UniqueId does not count, so Resolve erases that key's mapping.
    /// </summary>
    internal bool IsF1 => Cid == 1 && Mid == 8 && UniqueId is not null;
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("AdapterAddress");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"{nameof(Cid)} = {Cid}");
        builder.Append($", {nameof(Mid)} = {Mid}");
        builder.Append($", {nameof(UniqueId)} = {UniqueId}");
        return true;
    }
    public static bool operator !=(DeviceIdentity2 left, DeviceIdentity2 right) { return !(left == right); }
    public static bool operator ==(DeviceIdentity2 left, DeviceIdentity2 right) { return left.Equals(right); }
    /// <summary>
    /// Combines the same three fields that Equals compares, using multiply-and-add, so equal values
    /// always hash alike.
    /// </summary>
    public override int GetHashCode() { return ((((global::System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(_cid) * -1521134295) + global::System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(_mid)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_uniqueId)); }
    public override bool Equals(object obj) { return obj is DeviceIdentity2 && Equals((DeviceIdentity2)obj); }
    public bool Equals(DeviceIdentity2 other) { return global::System.Collections.Generic.EqualityComparer<byte>.Default.Equals(_cid, other._cid) && global::System.Collections.Generic.EqualityComparer<byte>.Default.Equals(_mid, other._mid) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_uniqueId, other._uniqueId); }
    public void Deconstruct(out byte Cid, out byte Mid, out string UniqueId) { Cid = this.Cid; Mid = this.Mid; UniqueId = this.UniqueId; }
}
/// <summary>
/// Parses F1 Ultimate 2.0 service responses and assigns stable channel identities to eligible devices.
/// </summary>
internal sealed class ReceiverKeyCache
{
    /// <summary>
    /// Resolve appends the 8-hex-digit UniqueId to this prefix. It extends ReceiverMapper's
    /// KeyPrefix with "uid=", so a receiver key never starts with it.
    /// </summary>
    internal const string UidPrefix = "compx:f1-ultimate-2:uid=";
    internal const string StablePathProductName = "ATK F1 Ultimate 2.0";
    /// <summary>
    /// Accepts one vendor ID paired with either of the two product IDs that MapKeys splits on.
    /// </summary>
    internal static bool IsSupportedCode(int vid, int pid)
        => vid == 0x373B && pid is 0x11D9 or 0x11E4;
    /// <summary>
    /// Decodes the hex constant on each call, so every caller gets a fresh array.
    /// </summary>
    internal static byte[] GetSeedBytes() => Convert.FromHexString(KeyCodes.F1UltimateIdentityPayloadHex);
    internal static bool TryParseFrame(byte[] data, int length, out DeviceIdentity2 identity)
    {
        identity = default;
        // Accepts only a 17-byte frame with header 08 10 00 00 00, a Cid byte other than 0 or 255,
        // and a byte sum of 0x55 modulo 256. For example, the header bytes 08 and 10 plus Cid 1
        // and Mid 8 already sum to 0x21, so the other ten bytes must add to 0x34, 0x134, and so
        // on.
        if (length != 17 || data.Length < length || data[0] != 0x08 || data[1] != 0x10 || data[2] != 0 || data[3] != 0 || data[4] != 0 || (data.Take(length).Sum(static b => b) & 0xFF) != 0x55 || data[6] is 0 or 255)
            return false;
        // UniqueId is bytes 12 to 15 rendered as 8 uppercase hex digits. Bytes 5, 8 to 11 and 16
        // count only toward the checksum.
        byte[] uniqueIdBytes = data.AsSpan(12, 4).ToArray();
        byte cid = data[6], mid = data[7];
        string? uniqueId = uniqueIdBytes.All(static b => b == 0) || uniqueIdBytes.All(static b => b == 255) ? null : Convert.ToHexString(uniqueIdBytes);
        identity = new DeviceIdentity2(cid, mid, uniqueId);
        return true;
    }
    /// <summary>
    /// Returns null without sending anything if available() reports nothing. Cancellation is
    /// checked before sending and before each read, and it surfaces as OperationCanceledException
    /// rather than null.
    /// </summary>
    internal static DeviceIdentity2? AwaitIdentity(Action<byte[], int> send, Func<int, byte[]> read, Func<int> available,
        CancellationToken token, Action<string> log)
    {
        token.ThrowIfCancellationRequested();
        if (available() <= 0) return null;
        var payload = GetSeedBytes();
        log($"Sending F1 Ultimate 2.0 identity request: {Convert.ToHexString(payload)}");
        // Send and read sizes are clamped to the range 1 to 250 from the current available()
        // value: 0 gives 1 and 4096 gives 250.
        send(payload, Math.Max(1, Math.Min(250, available())));
        while (available() > 0)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var data = read(Math.Max(1, Math.Min(250, available())));
                // A frame that fails to parse is dropped, and reading goes on while available()
                // stays positive. Any TimeoutException from read is swallowed the same way.
                if (!TryParseFrame(data, data.Length, out var identity)) continue;
                log($"Identity response length {data.Length}: {Convert.ToHexString(data)}; Cid={identity.Cid}, Mid={identity.Mid}, UniqueId={identity.UniqueId ?? "clear"}");
                return identity;
            }
            catch (TimeoutException) { }
        }
        // Reached when available() reports zero before any frame has parsed, including when every
        // read timed out.
        log("F1 Ultimate 2.0 identity request timed out before a valid response was received.");
        return null;
    }
    /// <summary>
    /// Maps every transient physical key to the most recent confirmed or conservative compound UID.
    /// Non-F1 sources remain transient and their previous F1 memberships are pruned.
    /// </summary>
    internal string Resolve(string physicalKey, DeviceIdentity2? identity, string? historicalKey = null)
    {
        // A confirmed identity takes priority over memory and history. An F1 identity with
        // UniqueId 0A1B2C3D stores and returns "compx:f1-ultimate-2:uid=0A1B2C3D", while any other
        // identity erases the mapping and returns the physical key unchanged.
        if (identity is { } confirmed)
        {
            if (confirmed.IsF1)
                return _f1Keys[physicalKey] = ReceiverKeyCache.UidPrefix + confirmed.UniqueId;
            _f1Keys.Remove(physicalKey);
            return physicalKey;
        }
        // Without an identity, an earlier mapping for this key is reused even if historicalKey
        // says otherwise.
        if (_f1Keys.TryGetValue(physicalKey, out var remembered)) return remembered;
        // A stored key is adopted only if it is ReceiverKeyCache.UidPrefix followed by exactly 8 hex
        // digits, the length of a parsed UniqueId. Once adopted, it is remembered.
        if (historicalKey is not null && historicalKey.StartsWith(ReceiverKeyCache.UidPrefix, StringComparison.Ordinal) && historicalKey.Length == ReceiverKeyCache.UidPrefix.Length + 8 && historicalKey[ReceiverKeyCache.UidPrefix.Length..].All(static c => Uri.IsHexDigit(c)))
            return _f1Keys[physicalKey] = historicalKey;
        // Keys with no mapping and no acceptable history stay transient and are not stored.
        return physicalKey;
    }
    /// <summary>
    /// Removes mappings whose keys are absent from livePhysicalKeys, which tests membership with
    /// its own comparer. The keys are copied with ToArray first because a Dictionary cannot change
    /// while its Keys are being enumerated.
    /// </summary>
    internal void Prune(IReadOnlySet<string> livePhysicalKeys)
    {
        foreach (var stale in _f1Keys.Keys.Where(key => !livePhysicalKeys.Contains(key)).ToArray())
            _f1Keys.Remove(stale);
    }
    /// <summary>
    /// Maps a physical key to its compound UID. Keys are compared ignoring case, so keys that
    /// differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _f1Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
/// <summary>
/// One observation passed to MapKeys: the physical key, its product ID, the identity read in this
/// round if any, and a previously stored key if any.
/// </summary>
internal readonly struct KeyRecord : IEquatable<KeyRecord>
{
    private readonly string _physicalKey;
    private readonly int _pid;
    private readonly DeviceIdentity2? _identity;
    private readonly string _historicalKey;
    public KeyRecord(string PhysicalKey, int Pid, DeviceIdentity2? Identity = null, string? HistoricalKey = null)
    {
        _physicalKey = PhysicalKey;
        _pid = Pid;
        _identity = Identity;
        _historicalKey = HistoricalKey;
    }
    public string PhysicalKey { get => _physicalKey; init => _physicalKey = value; }
    public int Pid { get => _pid; init => _pid = value; }
    public DeviceIdentity2? Identity { get => _identity; init => _identity = value; }
    public string? HistoricalKey { get => _historicalKey; init => _historicalKey = value; }
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("ObservedF1Pair");
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"{nameof(PhysicalKey)} = {PhysicalKey}");
        builder.Append($", {nameof(Pid)} = {Pid}");
        builder.Append($", {nameof(Identity)} = {Identity}");
        builder.Append($", {nameof(HistoricalKey)} = {HistoricalKey}");
        return true;
    }
    public static bool operator !=(KeyRecord left, KeyRecord right) { return !(left == right); }
    public static bool operator ==(KeyRecord left, KeyRecord right) { return left.Equals(right); }
    public override int GetHashCode() { return ((((((global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_physicalKey) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_pid)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<DeviceIdentity2?>.Default.GetHashCode(_identity)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(_historicalKey)); }
    public override bool Equals(object obj) { return obj is KeyRecord && Equals((KeyRecord)obj); }
    public bool Equals(KeyRecord other) { return global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_physicalKey, other._physicalKey) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_pid, other._pid) && global::System.Collections.Generic.EqualityComparer<DeviceIdentity2?>.Default.Equals(_identity, other._identity) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(_historicalKey, other._historicalKey); }
    public void Deconstruct(out string PhysicalKey, out int Pid, out DeviceIdentity2? Identity, out string? HistoricalKey)
    { PhysicalKey = this.PhysicalKey; Pid = this.Pid; Identity = this.Identity; HistoricalKey = this.HistoricalKey; }
}
/// <summary>
/// State persists across MapKeys calls. _friendSlots holds a flag decision per 0x11D9 key, and
/// _receiverMarkers links a 0x11E4 key to the 0x11D9 key it is paired with.
/// </summary>
internal sealed class ReceiverKeyMapper
{
    internal const string KeyPrefix = "compx:f1-ultimate-2:";
    internal const string ReceiverPrefix = KeyPrefix + "receiver=";
    /// <summary>
    /// For example, physical key "abc" becomes "compx:f1-ultimate-2:receiver=abc".
    /// </summary>
    internal static string ToReceiverKey(string physicalKey) => ReceiverPrefix + physicalKey;
    internal Dictionary<string, string> MapKeys(IReadOnlyList<KeyRecord> observed)
    {
        // Records with any other Pid fall into neither group and come out of MapKeys under their
        // own physical key.
        var v1 = observed.Where(static r => r.Pid == 0x11D9).ToArray();
        var v2 = observed.Where(static r => r.Pid == 0x11E4).ToArray();
        foreach (var v1Pair in v1)
        {
            if (v1Pair.Identity is { } confirmed)
            {
                // A reply sets the flag from Cid and Mid alone, unlike IsF1, which also needs a
                // UniqueId. A non-matching reply overwrites an earlier true with false.
                _friendSlots[v1Pair.PhysicalKey] = confirmed.Cid == 1 && confirmed.Mid == 8;
                continue;
            }
            // Without a reply, an earlier decision, whether true or false, is kept and history is
            // not consulted.
            if (_friendSlots.ContainsKey(v1Pair.PhysicalKey))
                continue;
            // With no reply, the slot is flagged only if its stored key was already this receiver
            // key or began with ReceiverKeyCache.UidPrefix.
            if (v1Pair.HistoricalKey == ToReceiverKey(v1Pair.PhysicalKey) ||
                (v1Pair.HistoricalKey?.StartsWith(ReceiverKeyCache.UidPrefix, StringComparison.Ordinal) ?? false))
                _friendSlots[v1Pair.PhysicalKey] = true;
        }
        // Candidates are the flagged slots plus the undecided ones. A slot stored as false is
        // excluded.
        var candidates = v1.Where(pair => !_friendSlots.TryGetValue(pair.PhysicalKey, out var flagged) || flagged).ToArray();
        // Pairs only when there is exactly one candidate, it is flagged true, and exactly one
        // 0x11E4 is present. One flagged slot plus one undecided slot makes two candidates, so any
        // 0x11D9 presence then clears every 0x11E4 marker. With no 0x11D9 and at most one 0x11E4,
        // markers are left untouched.
        if (candidates.Length == 1 && v2.Length == 1 && _friendSlots.TryGetValue(candidates[0].PhysicalKey, out var suppressed) && suppressed)
            _receiverMarkers[v2[0].PhysicalKey] = candidates[0].PhysicalKey;
        else if (v1.Length > 0 || v2.Length > 1)
            foreach (var pair in v2) _receiverMarkers.Remove(pair.PhysicalKey);

        // Case-insensitive like the state. If observed repeats a key, the last record wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in observed)
        {
            var marker = pair.PhysicalKey;
            // A flagged 0x11D9 maps to its own receiver key, and a paired 0x11E4 maps to its
            // partner's receiver key, so both share one key.
            if (pair.Pid == 0x11D9 && _friendSlots.TryGetValue(marker, out suppressed) && suppressed)
                marker = ToReceiverKey(marker);
            else if (pair.Pid == 0x11E4 && _receiverMarkers.TryGetValue(marker, out var receiver))
                marker = ToReceiverKey(receiver);
            result[pair.PhysicalKey] = marker;
        }
        // State for keys missing from this batch is dropped, so a device absent for a single call
        // loses its flag and its pairing.
        var currentKeys = observed.Select(static r => r.PhysicalKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var stale in _friendSlots.Keys.Where(key => !currentKeys.Contains(key)).ToArray())
            _friendSlots.Remove(stale);
        foreach (var stale in _receiverMarkers.Keys.Where(key => !currentKeys.Contains(key)).ToArray())
            _receiverMarkers.Remove(stale);
        return result;
    }
    /// <summary>
    /// True means flagged and false means ruled out by a reply. A missing entry means undecided.
    /// </summary>
    private readonly Dictionary<string, bool> _friendSlots = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a 0x11E4 physical key to the 0x11D9 physical key it was paired with.
    /// </summary>
    private readonly Dictionary<string, string> _receiverMarkers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
