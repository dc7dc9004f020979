/*
 * Tracks which devices are paired to a receiver by querying the receiver's pairing list over
 * feature reports, and keeps the last parsed list in Latest. Reload resets all per-session sets
 * and reads a list, falling back to other query modes for one product id. QueryPairingList builds
 * the request through Exchange and parses the reply into PairingSlot values. Models, IsPaired and
 * FindPairingEntry then resolve those slots to DeviceProfile entries through the profile lookups.
 * ReadSample first rechecks that an entry still matches. ReadWithFallback re-reads the list, marks
 * vanished models in unpairedPids and marks entries that changed in invalidatedEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceProfiles;
using Localization;

namespace App.Battery.Protocol;

internal sealed partial class PairingTracker
{
    /// <summary>
    /// Product id of the receiver this tracker serves. It selects the PID list and the interface
    /// number, and slots reporting this same id are dropped while parsing.
    /// </summary>
    private ushort productId;

    /// <summary>
    /// Runs the device exchanges. ReadPairingList and ReadSample pass it the device list, the
    /// interface number and a callback that receives write and read actions for one device.
    /// </summary>
    private E featureIo;

    /// <summary>
    /// Chooses the query that QueryPairingList sends. Standard uses a rolling header and
    /// ListCommand, Extended uses the fixed header 31 with ListCommand, and Legacy uses the fixed
    /// header with LegacyListCommand and yields a single-slot list.
    /// </summary>
    internal enum PairingMode
    {
        Standard,
        Extended,
        Legacy,
    }

    /// <summary>
    /// One parsed entry of a pairing list: its position in the reply, the 16-bit product id read
    /// big-endian, and the raw status byte. Value equality over all three fields lets slots sit
    /// inside hash-set keys.
    /// </summary>
    internal readonly struct PairingSlot(int Index, ushort Pid, byte Status) : IEquatable<PairingTracker.PairingSlot>
    {
        public int Index
        {
            get;
            init;
        } = Index;

        public ushort Pid
        {
            get;
            init;
        } = Pid;

        public byte Status
        {
            get;
            init;
        } = Status;

        /// <summary>
        /// Joins StringTable fragments, the members written by PrintMembers, a space and a closing
        /// brace.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.buL());
            builder.Append(StringTable.RE());
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        /// <summary>
        /// Always returns true, so ToString always adds the separating space.
        /// </summary>
        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.bul());
            builder.Append(Index.ToString());
            builder.Append(StringTable.Bbj());
            builder.Append(Pid.ToString());
            builder.Append(StringTable.axu());
            builder.Append(Status.ToString());
            return true;
        }

        public static bool operator !=(PairingTracker.PairingSlot left, PairingTracker.PairingSlot right)
        {
            return !(left == right);
        }

        public static bool operator ==(PairingTracker.PairingSlot left, PairingTracker.PairingSlot right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds each field's hash in after multiplying the running value by -1521134295, so
            // the order of the fields affects the result.
            return (global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(Index) * -1521134295 + global::System.Collections.Generic.EqualityComparer<ushort>.Default.GetHashCode(Pid)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(Status);
        }

        public override bool Equals(object other)
        {
            return other is PairingTracker.PairingSlot && Equals((PairingTracker.PairingSlot)other);
        }

        /// <summary>
        /// All three fields must match, so the same pid at two different slot positions gives two
        /// unequal slots.
        /// </summary>
        public bool Equals(PairingTracker.PairingSlot other)
        {
            return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(Index, other.Index) && global::System.Collections.Generic.EqualityComparer<ushort>.Default.Equals(Pid, other.Pid) && global::System.Collections.Generic.EqualityComparer<byte>.Default.Equals(Status, other.Status);
        }

        public void Deconstruct(out int index, out ushort pid, out byte status)
        {
            index = Index;
            pid = Pid;
            status = Status;
        }
    }

    /// <summary>
    /// A slot together with the transaction domain and the mode under which it was found. Entries
    /// are compared by value, so a change in slot index, status, domain or mode makes an older
    /// entry stop matching in MatchesEntry and ReadWithFallback.
    /// </summary>
    internal readonly struct PairingEntry(PairingTracker.PairingSlot Slot, byte Domain, PairingTracker.PairingMode Mode) : IEquatable<PairingTracker.PairingEntry>
    {
        public PairingTracker.PairingSlot Slot
        {
            get;
            init;
        } = Slot;

        public byte Domain
        {
            get;
            init;
        } = Domain;

        public PairingTracker.PairingMode Mode
        {
            get;
            init;
        } = Mode;

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.buM());
            builder.Append(StringTable.RE());
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.BJp());
            builder.Append(Slot.ToString());
            builder.Append(StringTable.bum());
            builder.Append(Domain.ToString());
            builder.Append(StringTable.ajV());
            builder.Append(Mode.ToString());
            return true;
        }

        public static bool operator !=(PairingTracker.PairingEntry left, PairingTracker.PairingEntry right)
        {
            return !(left == right);
        }

        public static bool operator ==(PairingTracker.PairingEntry left, PairingTracker.PairingEntry right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return (global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingSlot>.Default.GetHashCode(Slot) * -1521134295 + global::System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(Domain)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingMode>.Default.GetHashCode(Mode);
        }

        public override bool Equals(object other)
        {
            return other is PairingTracker.PairingEntry && Equals((PairingTracker.PairingEntry)other);
        }

        public bool Equals(PairingTracker.PairingEntry other)
        {
            return global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingSlot>.Default.Equals(Slot, other.Slot) && global::System.Collections.Generic.EqualityComparer<byte>.Default.Equals(Domain, other.Domain) && global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingMode>.Default.Equals(Mode, other.Mode);
        }

        public void Deconstruct(out PairingTracker.PairingSlot slot, out byte domain, out PairingTracker.PairingMode mode)
        {
            slot = Slot;
            domain = Domain;
            mode = Mode;
        }
    }

    /// <summary>
    /// A reference type holding the query mode and the parsed slots. Latest stores one, and Models
    /// and IsPaired read its Slots.
    /// </summary>
    internal sealed class PairingList(PairingTracker.PairingMode Mode, PairingTracker.PairingSlot[] Slots) : IEquatable<PairingTracker.PairingList>
    {
        private Type EqualityContract
        {
            get
            {
                return typeof(PairingTracker.PairingList);
            }
        }

        public PairingTracker.PairingMode Mode
        {
            get;
            init;
        } = Mode;

        public PairingTracker.PairingSlot[] Slots
        {
            get;
            init;
        } = Slots;

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.buN());
            builder.Append(StringTable.RE());
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException instead of overflowing the stack if
            // formatting nested members recurses too deeply.
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(StringTable.bun());
            builder.Append(Mode.ToString());
            builder.Append(StringTable.buO());
            builder.Append((object)Slots);
            return true;
        }

        public static bool operator !=(PairingTracker.PairingList left, PairingTracker.PairingList right)
        {
            return !(left == right);
        }

        public static bool operator ==(PairingTracker.PairingList left, PairingTracker.PairingList right)
        {
            // Two nulls compare equal. A null left side is unequal to any instance, and Equals is
            // never called on it.
            return (object)left == (object)right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            return (global::System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingMode>.Default.GetHashCode(Mode)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingSlot[]>.Default.GetHashCode(Slots);
        }

        public override bool Equals(object other)
        {
            return Equals(other as PairingTracker.PairingList);
        }

        public bool Equals(PairingTracker.PairingList other)
        {
            // Slots is compared with the default array comparer, which uses reference equality.
            // Two lists holding the same slots in separate arrays are therefore not equal.
            return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingMode>.Default.Equals(Mode, other.Mode) && global::System.Collections.Generic.EqualityComparer<PairingTracker.PairingSlot[]>.Default.Equals(Slots, other.Slots));
        }

        /// <summary>
        /// The copy shares the same Slots array instance, so reassigning an element through one
        /// list is visible through the other.
        /// </summary>
        public PairingTracker.PairingList Clone()
        {
            return new PairingTracker.PairingList(this);
        }

        private PairingList(PairingTracker.PairingList original)
            : this(original.Mode, original.Slots)
        {
        }

        public void Deconstruct(out PairingTracker.PairingMode mode, out PairingTracker.PairingSlot[] slots)
        {
            mode = Mode;
            slots = Slots;
        }
    }

    /// <summary>
    /// Wraps the value produced by the sample-read callback. ReadSample returns its Sample, or null
    /// when no wrapper came back.
    /// </summary>
    private sealed class SampleResult(B Sample) : IEquatable<PairingTracker.SampleResult>
    {
        private Type EqualityContract
        {
            get
            {
                return typeof(PairingTracker.SampleResult);
            }
        }

        public B Sample
        {
            get;
            init;
        } = Sample;

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(StringTable.buo());
            builder.Append(StringTable.RE());
            if (this.PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(StringTable.atd());
            builder.Append((object)Sample);
            return true;
        }

        public static bool operator !=(PairingTracker.SampleResult left, PairingTracker.SampleResult right)
        {
            return !(left == right);
        }

        public static bool operator ==(PairingTracker.SampleResult left, PairingTracker.SampleResult right)
        {
            return (object)left == (object)right || ((object)left != null && left.Equals(right));
        }

        public override int GetHashCode()
        {
            return global::System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + global::System.Collections.Generic.EqualityComparer<B>.Default.GetHashCode(Sample);
        }

        public override bool Equals(object other)
        {
            return Equals(other as PairingTracker.SampleResult);
        }

        public bool Equals(PairingTracker.SampleResult other)
        {
            return (object)this == (object)other || ((object)other != null && EqualityContract == other.EqualityContract && global::System.Collections.Generic.EqualityComparer<B>.Default.Equals(Sample, other.Sample));
        }

        public PairingTracker.SampleResult Clone()
        {
            return new PairingTracker.SampleResult(this);
        }

        private SampleResult(PairingTracker.SampleResult original)
            : this(original.Sample)
        {
        }

        public void Deconstruct(out B sample)
        {
            sample = Sample;
        }
    }

    /// <summary>
    /// The three receiver product ids accepted by IsSupportedPid. GetPidList returns a non-empty
    /// table only for these.
    /// </summary>
    internal const ushort TypeAProductId = 179;

    internal const ushort TypeBProductId = 207;

    internal const ushort TypeCProductId = 241;

    /// <summary>
    /// Command byte for the Standard and Extended queries, sent with 80 in the length field.
    /// </summary>
    private const byte ListCommand = 191;

    /// <summary>
    /// Command byte for the Legacy query, sent with 3 in the length field. Its reply is parsed as a
    /// single paired pid.
    /// </summary>
    private const byte LegacyListCommand = 197;

    private const int ReportLength = 91;

    /// <summary>
    /// Filled by the static constructor. The TypeB table is the TypeC table followed by two extra
    /// ids.
    /// </summary>
    private static readonly ushort[] TypeCPids;

    private static readonly ushort[] TypeBPids;

    private static readonly ushort[] TypeAPids;

    /// <summary>
    /// Rolling counter kept in 0..30 by NextSequence and OR-ed into the Standard query header.
    /// </summary>
    private int sequence;

    /// <summary>
    /// Device path that last returned a pairing list. ReadDevice sets it together with lastUsedHid,
    /// and both are passed back on each featureIo call and written to the Reload log.
    /// </summary>
    private string? lastDevicePath;

    private bool lastUsedHid;

    /// <summary>
    /// Candidate devices set by Reload. It starts empty, so calls made before Reload pass no
    /// devices.
    /// </summary>
    private IReadOnlyList<global::HidSharp.HidDevice> devices = global::System.Array.Empty<global::HidSharp.HidDevice>();

    /// <summary>
    /// Entries that ReadWithFallback found changed after a re-read. MatchesEntry rejects these
    /// until the next Reload clears the set.
    /// </summary>
    private readonly global::System.Collections.Generic.HashSet<PairingTracker.PairingEntry> invalidatedEntries = new System.Collections.Generic.HashSet<PairingTracker.PairingEntry>();

    /// <summary>
    /// Checked by IsPaired for a quick true answer. Reload clears it.
    /// </summary>
    private readonly global::System.Collections.Generic.HashSet<PairingTracker.PairingEntry> confirmedEntries = new System.Collections.Generic.HashSet<PairingTracker.PairingEntry>();

    /// <summary>
    /// Canonical pids of models that were in the previous list but are absent from a re-read
    /// complete list.
    /// </summary>
    private readonly global::System.Collections.Generic.HashSet<ushort> unpairedPids = new System.Collections.Generic.HashSet<ushort>();

    /// <summary>
    /// Most recent parsed list. It is null before Reload or when every query attempt returned
    /// nothing.
    /// </summary>
    private PairingTracker.PairingList? latest;

    /// <summary>
    /// Performs no device I/O. Models, IsPaired and FindPairingEntry yield nothing until Reload has
    /// stored a list.
    /// </summary>
    public PairingTracker(ushort pid, E featureIo)
    {
        productId = pid;
        this.featureIo = featureIo;
    }

    /// <summary>
    /// Maps a receiver id to its table. For example, 207 gives TypeBPids (31 ids), 179 gives
    /// TypeAPids (20), 241 gives TypeCPids (29), and any other id gives an empty array, so
    /// Standard-mode ResolveModel resolves no slot.
    /// </summary>
    internal static global::System.Collections.Generic.IReadOnlyList<ushort> GetPidList(ushort pid)
    {
        ushort[] pids;
        switch (pid)
        {
            default:
                // The TypeC id has no case label and is handled here in the default branch.
                pids = ((pid != TypeCProductId) ? global::System.Array.Empty<ushort>() : TypeCPids);
                break;
            case TypeBProductId:
                pids = TypeBPids;
                break;
            case TypeAProductId:
                pids = TypeAPids;
                break;
        }
        return pids;
    }

    internal static bool IsSupportedPid(ushort pid)
    {
        switch (pid)
        {
            case TypeAProductId:
            case TypeBProductId:
            case TypeCProductId:
                return true;
        }
        return false;
    }

    private PairingTracker.PairingList? Latest
    {
        get
        {
            return latest;
        }
        set
        {
            latest = value;
        }
    }

    /// <summary>
    /// A Legacy list is built from one reported pair, so a model missing from it does not show that
    /// the model is unpaired. For that reason only Standard and Extended lists count as complete.
    /// </summary>
    internal bool HasCompletePairingList
    {
        get
        {
            PairingTracker.PairingList? list = Latest;
            return list != null && list.Mode != PairingTracker.PairingMode.Legacy;
        }
    }

    internal bool IsPidUnpaired(ushort pid)
    {
        return unpairedPids.Contains(pid);
    }

    /// <summary>
    /// Returns 3 for the TypeC receiver and 0 for the others.
    /// </summary>
    private int InterfaceNumber
    {
        get
        {
            if (productId != TypeCProductId)
            {
                return 0;
            }
            return 3;
        }
    }

    /// <summary>
    /// Returns a profile only when its Family is the default value, and null otherwise. Slot
    /// resolution, domain lookup and legacy-reply validation all go through this filter.
    /// </summary>
    private static DeviceProfile? FindStandardProfile(ushort pid)
    {
        DeviceProfile? profile = ProfileTable.FindProfile(pid);
        if (profile is null || profile.Family != default)
        {
            return null;
        }
        return profile;
    }

    /// <summary>
    /// Looks up the transaction domain of a slot's pid relative to this receiver, or returns null
    /// when the pid has no standard profile. MatchesDomain treats null as a wildcard.
    /// </summary>
    private byte? GetTransactionDomain(ushort pid)
    {
        DeviceProfile? profile = PairingTracker.FindStandardProfile(pid);
        if (profile != null)
        {
            return ProfileCatalog.BuildConnection(profile, productId, useHidAsFallback: true).TransactionDomain;
        }
        return null;
    }

    /// <summary>
    /// In Standard mode the slot pid must appear in this receiver's PID table; Extended and Legacy
    /// accept any pid with a standard profile. Example: on a TypeC receiver with a Standard list,
    /// slot pid 45061 is not in TypeCPids, so this returns null without any lookup.
    /// </summary>
    private DeviceProfile? ResolveModel(PairingTracker.PairingSlot slot, PairingTracker.PairingMode mode)
    {
        if (mode != PairingTracker.PairingMode.Standard || PairingTracker.GetPidList(productId).Contains<ushort>(slot.Pid))
        {
            return PairingTracker.FindStandardProfile(slot.Pid);
        }
        return null;
    }

    /// <summary>
    /// Resolves every slot of the list captured when the getter runs. The sequence is lazy, so it
    /// is enumerated later, but it still reads that captured list even if Latest is replaced in
    /// between.
    /// </summary>
    internal IEnumerable<DeviceProfile> Models
    {
        get
        {
            PairingTracker.ModelsClosure closure = new PairingTracker.ModelsClosure();
            closure.Owner = this;
            closure.List = Latest;
            if (closure.List == null)
            {
                global::System.Collections.Generic.IEnumerable<DeviceProfile> empty = global::System.Linq.Enumerable.Empty<DeviceProfile>();
                return empty;
            }
            // OfType drops slots that resolved to null. DistinctBy then keeps the first profile
            // for each canonical pid.
            return global::System.Linq.Enumerable.DistinctBy<DeviceProfile, ushort>(global::System.Linq.Enumerable.OfType<DeviceProfile>(global::System.Linq.Enumerable.Select<PairingTracker.PairingSlot, DeviceProfile?>(closure.List.Slots, new global::System.Func<PairingTracker.PairingSlot, DeviceProfile?>(closure.GetModel))), (PairingTracker.DelegateCache.CanonicalPidSelector ?? (PairingTracker.DelegateCache.CanonicalPidSelector = new global::System.Func<DeviceProfile, ushort>(PairingTracker.DelegateCache.Instance.GetCanonicalPid)))!);
        }
    }

    /// <summary>
    /// Gives a three-way answer: true, false, or null when the list cannot decide. A confirmed
    /// entry that still matches wins first; otherwise the answer comes from the statuses of the
    /// slots that resolve to this model.
    /// </summary>
    internal bool? IsPaired(DeviceProfile model)
    {
        PairingTracker.SlotMatchClosure closure = new PairingTracker.SlotMatchClosure();
        closure.Owner = this;
        closure.Model = model;
        PairingTracker.PairingEntry entry;
        global::System.Nullable<PairingTracker.PairingEntry> found = this.FindPairingEntry(closure.Model);
        if (found.HasValue)
        {
            entry = found.GetValueOrDefault();
            if (this.MatchesEntry(closure.Model, entry) && confirmedEntries.Contains(entry))
            {
                return true;
            }
        }
        closure.List = Latest;
        // A missing list or a single-pair Legacy list cannot decide, so the result is null.
        if (closure.List == null || closure.List.Mode == PairingTracker.PairingMode.Legacy)
        {
            return null;
        }
        PairingTracker.PairingSlot[] slots = global::System.Linq.Enumerable.ToArray<PairingTracker.PairingSlot>(global::System.Linq.Enumerable.Where<PairingTracker.PairingSlot>(closure.List.Slots, new global::System.Func<PairingTracker.PairingSlot, bool>(closure.MatchesModel)));
        // Any matching slot with status 1 makes the result false.
        if (global::System.Linq.Enumerable.Any<PairingTracker.PairingSlot>(slots, (PairingTracker.DelegateCache.IsActiveSlotSelector ?? (PairingTracker.DelegateCache.IsActiveSlotSelector = new global::System.Func<PairingTracker.PairingSlot, bool>(PairingTracker.DelegateCache.Instance.IsActive)))!))
        {
            return false;
        }
        // The length check is needed because All returns true on an empty sequence. Without it, a
        // model with no slots would be reported as true.
        if (slots.Length != 0 && global::System.Linq.Enumerable.All<PairingTracker.PairingSlot>(slots, (PairingTracker.DelegateCache.IsIdleSlotSelector ?? (PairingTracker.DelegateCache.IsIdleSlotSelector = new global::System.Func<PairingTracker.PairingSlot, bool>(PairingTracker.DelegateCache.Instance.IsIdle)))!))
        {
            return true;
        }
        // Reached when no slot resolves to the model, or when the matching slots carry statuses
        // other than 0 and 1.
        return null;
    }

    /// <summary>
    /// Finds the single occupied slot that belongs to this model within the model's transaction
    /// domain and returns it as an entry, or returns null when the answer is ambiguous or missing.
    /// </summary>
    internal PairingTracker.PairingEntry? FindPairingEntry(DeviceProfile model)
    {
        PairingTracker.DomainMatchClosure closure = new PairingTracker.DomainMatchClosure();
        closure.Owner = this;
        PairingTracker.PairingList? list = Latest;
        if (list == null)
        {
            return null;
        }
        // The model's own domain. Without one, no slot can be tied to it.
        closure.Domain2 = ProfileCatalog.BuildConnection(model, productId, useHidAsFallback: true).TransactionDomain;
        if (!closure.Domain2.HasValue)
        {
            return null;
        }
        // Keeps slots with a non-zero status whose domain equals the model's or is unknown.
        // Example: two occupied slots in the same domain leave two candidates, so the length check
        // below gives null.
        PairingTracker.PairingSlot[] slots = global::System.Linq.Enumerable.ToArray<PairingTracker.PairingSlot>(global::System.Linq.Enumerable.Where<PairingTracker.PairingSlot>(global::System.Linq.Enumerable.Where<PairingTracker.PairingSlot>(list.Slots, (PairingTracker.DelegateCache.IsOccupiedSlotSelector ?? (PairingTracker.DelegateCache.IsOccupiedSlotSelector = new global::System.Func<PairingTracker.PairingSlot, bool>(PairingTracker.DelegateCache.Instance.IsOccupied)))!), new global::System.Func<PairingTracker.PairingSlot, bool>(closure.MatchesDomain)));
        // Requires exactly one candidate and that its status is 1. The candidate must also resolve
        // to a profile with the model's canonical pid.
        if (slots.Length == 1 && slots[0].Status == 1)
        {
            global::System.Nullable<int> slotPid;
            int modelPid;
            global::System.Nullable<ushort> resolvedPid = this.ResolveModel(slots[0], list.Mode)?.CanonicalPid;
            global::System.Nullable<int> widenedPid;
            if (!resolvedPid.HasValue)
            {
                global::System.Nullable<int> none;
                none = default;
                widenedPid = none;
            }
            else
            {
                widenedPid = new global::System.Nullable<int>(resolvedPid.GetValueOrDefault());
            }
            slotPid = widenedPid;
            modelPid = model.CanonicalPid;
            // A slot that resolves to no profile has no value here and never matches.
            if (slotPid.GetValueOrDefault() == modelPid && slotPid.HasValue)
            {
                return new PairingTracker.PairingEntry(slots[0], closure.Domain2.Value, list.Mode);
            }
        }
        return null;
    }

    /// <summary>
    /// An entry is valid only if it has not been invalidated and is still exactly what
    /// FindPairingEntry derives now from the current Latest.
    /// </summary>
    internal bool MatchesEntry(DeviceProfile model, PairingTracker.PairingEntry entry)
    {
        if (!invalidatedEntries.Contains(entry))
        {
            global::System.Nullable<PairingTracker.PairingEntry> current = this.FindPairingEntry(model);
            PairingTracker.PairingEntry expected = entry;
            if (!current.HasValue)
            {
                return false;
            }
            return current.GetValueOrDefault() == expected;
        }
        return false;
    }

    /// <summary>
    /// Starts a fresh session: it replaces the device list, clears all three entry and pid sets,
    /// and rereads the pairing list before any other query relies on it.
    /// </summary>
    internal void Reload(IReadOnlyList<global::HidSharp.HidDevice> candidates, global::System.Threading.CancellationToken token)
    {
        devices = candidates;
        invalidatedEntries.Clear();
        confirmedEntries.Clear();
        unpairedPids.Clear();
        Latest = null;
        Latest = this.ReadPairingList(PairingTracker.PairingMode.Standard, token);
        // Only the TypeA receiver tries Extended and then Legacy when Standard yields nothing.
        // Other receivers keep a null list.
        if (Latest == null && productId == TypeAProductId)
        {
            Latest = this.ReadPairingList(PairingTracker.PairingMode.Extended, token) ?? this.ReadPairingList(PairingTracker.PairingMode.Legacy, token);
        }
        PairingTracker.PairingList? list = Latest;
        if (list != null)
        {
            // Logs the receiver id, the responding device path, the mode and every slot through
            // DescribeSlot.
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler message = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(43, 4);
            message.AppendLiteral(StringTable.apj());
            message.AppendFormatted(productId, StringTable.hW());
            message.AppendLiteral(StringTable.Wt());
            message.AppendFormatted(lastDevicePath);
            message.AppendLiteral(StringTable.apy());
            message.AppendFormatted(list.Mode);
            message.AppendLiteral(StringTable.apZ());
            message.AppendFormatted(string.Join(StringTable.VY(), global::System.Linq.Enumerable.Select<PairingTracker.PairingSlot, string>(list.Slots, (PairingTracker.DelegateCache.DescribeSlotSelector ?? (PairingTracker.DelegateCache.DescribeSlotSelector = new global::System.Func<PairingTracker.PairingSlot, string>(PairingTracker.DelegateCache.Instance.DescribeSlot))))));
            message.AppendLiteral(StringTable.pc());
            EasyBluetooth.Services.Logger.Debug(message.ToStringAndClear(), StringTable.apz(), StringTable.aQA(), 114);
        }
    }

    /// <summary>
    /// Sends one query in the given mode through featureIo. ReadDevice records which device
    /// answered so later calls can reuse that path.
    /// </summary>
    private PairingTracker.PairingList? ReadPairingList(PairingTracker.PairingMode mode, global::System.Threading.CancellationToken token)
    {
        PairingTracker.ReadClosure closure = new PairingTracker.ReadClosure();
        closure.Owner = this;
        closure.Mode2 = mode;
        closure.Token = token;
        // The report length 91 must exceed 89, because Exchange writes byte 89 of the request.
        return featureIo.A<PairingTracker.PairingList>(devices, InterfaceNumber, 0, 91, closure.Token, new global::System.Func<global::HidSharp.HidDevice, bool, int, global::System.Action<byte[]>, global::System.Action<byte[]>, PairingTracker.PairingList?>(closure.ReadDevice), lastDevicePath, lastUsedHid, useHidAsFallback: true);
    }

    /// <summary>
    /// Returns null without touching the device when the entry no longer matches the current list,
    /// or has been invalidated.
    /// </summary>
    internal B? ReadSample(DeviceProfile model, PairingTracker.PairingEntry entry, global::System.Threading.CancellationToken token)
    {
        PairingTracker.PairingSyncClosure closure = new PairingTracker.PairingSyncClosure();
        closure.Owner = this;
        closure.Token = token;
        closure.Entry = entry;
        closure.Model = model;
        if (!this.MatchesEntry(closure.Model, closure.Entry))
        {
            return null;
        }
        return featureIo.A<PairingTracker.SampleResult>(devices, InterfaceNumber, 0, 91, closure.Token, new global::System.Func<global::HidSharp.HidDevice, bool, int, global::System.Action<byte[]>, global::System.Action<byte[]>, PairingTracker.SampleResult?>(closure.ReadSampleReport), lastDevicePath, lastUsedHid, useHidAsFallback: true)?.Sample;
    }

    /// <summary>
    /// ORs the counter into the prefix and advances it modulo 31. Example: with prefix 224 and
    /// sequence 30 this returns 254, and the counter wraps to 0. Keeping the counter at most 30
    /// means it changes only the low five bits.
    /// </summary>
    private byte NextSequence(byte prefix)
    {
        byte value = (byte)(prefix | sequence);
        sequence = (sequence + 1) % 31;
        return value;
    }

    /// <summary>
    /// Sends one list request and parses the reply. It returns null on a failed exchange, a
    /// malformed length or, for Legacy, an unacceptable pid.
    /// </summary>
    private PairingTracker.PairingList? QueryPairingList(PairingTracker.PairingMode mode, int reportLength, global::System.Action<byte[]> write, global::System.Action<byte[]> read, global::System.Threading.CancellationToken token)
    {
        byte command = ((mode == PairingTracker.PairingMode.Legacy) ? LegacyListCommand : ListCommand);
        // Standard requests carry a fresh sequence in the header, while Extended and Legacy use a
        // fixed 31. The length field is 80 for ListCommand and 3 for LegacyListCommand.
        byte[] response = PairingTracker.Exchange(((mode == PairingTracker.PairingMode.Standard) ? this.NextSequence(224) : ((byte)31)), 0, command, (byte)((command != ListCommand) ? 3 : 80), reportLength, write, read, token);
        if (response == null)
        {
            return null;
        }
        int count;
        global::System.Collections.Generic.List<PairingTracker.PairingSlot> slots;
        if (command == LegacyListCommand)
        {
            // Legacy reply: the pid is read big-endian from bytes 10 and 11.
            ushort pairedPid = (ushort)((response[10] << 8) | response[11]);
            // The reply is rejected unless its length field is 3, the pid differs from the
            // receiver's own id, and the pid has a standard profile.
            if (response[6] != 3 || pairedPid == productId || PairingTracker.FindStandardProfile(pairedPid) == null)
            {
                return null;
            }
            return new PairingTracker.PairingList(mode, new PairingTracker.PairingSlot[1]
            {
                new PairingTracker.PairingSlot(0, pairedPid, 1)
            });
        }
        count = response[9];
        // Byte 9 is the slot count and byte 6 the payload length, which must fit one count byte
        // plus three bytes per slot and stay at most 80. Example: count 3 needs a length of at
        // least 10. The limit of 26 keeps the last read at byte 87, inside the reply.
        if (response[6] > 80 || count > 26 || response[6] < 1 + count * 3)
        {
            return null;
        }
        slots = new global::System.Collections.Generic.List<PairingTracker.PairingSlot>(count);
        for (int index = 0; index < count; index++)
        {
            // Each slot takes three bytes from offset 10: status, then pid high byte, then pid low
            // byte.
            int offset = 10 + index * 3;
            ushort slotPid = (ushort)((response[offset + 1] << 8) | response[offset + 2]);
            // Entries with pid 65535 or the receiver's own id are skipped. Index keeps the raw
            // position, so the indexes can have gaps.
            if (slotPid != ushort.MaxValue && slotPid != productId)
            {
                slots.Add(new PairingTracker.PairingSlot(index, slotPid, response[offset]));
            }
        }
        return new PairingTracker.PairingList(mode, slots.ToArray());
    }

    /// <summary>
    /// Writes one request, then reads up to three replies until one echoes the request. The request
    /// needs a report length of at least 90 because byte 89 is written.
    /// </summary>
    private static byte[]? Exchange(byte header, byte target, byte command, byte length, int reportLength, global::System.Action<byte[]> write, global::System.Action<byte[]> read, global::System.Threading.CancellationToken token)
    {
        byte[] request = new byte[reportLength];
        request[2] = header;
        request[6] = length;
        request[7] = target;
        request[8] = command;
        // Byte 89 holds the XOR of the length, target and command bytes.
        request[89] = (byte)((int)length ^ (int)target ^ (int)command);
        write(request);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // WaitOne returns early when the token is cancelled, so cancellation shortens the
            // pause between reads.
            token.WaitHandle.WaitOne(20);
            byte[] reply = new byte[reportLength];
            read(reply);
            I.A(token);
            // Replies with a non-zero first byte, or a header, target or command that differs from
            // the request, are skipped and use up one attempt.
            if (reply[0] != 0 || reply[2] != header || reply[7] != target || reply[8] != command)
            {
                continue;
            }
            if (reply[1] == 2)
            {
                return reply;
            }
            byte status = reply[1];
            bool failed;
            // The unsigned subtraction makes statuses 3, 4 and 5 fail at once. Statuses 0 and 1
            // wrap to large values (1 - 3 becomes 4294967294) and, like any status above 5, lead
            // to another read.
            if ((uint)(status - 3) <= 2u)
            {
                failed = true;
            }
            else
            {
                failed = false;
            }
            if (failed)
            {
                return null;
            }
        }
        // After three unmatched or inconclusive replies the exchange returns null.
        return null;
    }

    /// <summary>
    /// Fills the three PID tables once, before any instance or static member is used.
    /// </summary>
    static PairingTracker()
    {
        TypeCPids = new ushort[29]
        {
            168, 171, 176, 166, 123, 136, 131, 156, 183, 191,
            193, 197, 205, 215, 219, 223, 227, 232, 234, 45067,
            604, 625, 698, 656, 662, 713, 730, 725, 722
        };
        ushort[] source = TypeCPids;
        int index = 0;
        // Copies the 29 TypeC ids into a 31-element array, then appends two extra ids to form the
        // TypeB table.
        ushort[] combined = new ushort[2 + source.Length];
        new global::System.ReadOnlySpan<ushort>(source).CopyTo(new global::System.Span<ushort>(combined).Slice(index, source.Length));
        index += source.Length;
        combined[index] = 45061;
        int next = index + 1;
        combined[next] = 45063;
        TypeBPids = combined;
        TypeAPids = new ushort[20]
        {
            166, 183, 171, 176, 184, 191, 197, 205, 215, 219,
            713, 722, 725, 223, 45061, 227, 45067, 234, 232, 45063
        };
    }

    /// <summary>
    /// Holds stateless predicates and selectors. Each static delegate field is created on first use
    /// and reused afterwards.
    /// </summary>
    [global::System.Serializable]
    private sealed class DelegateCache
    {
        public static readonly PairingTracker.DelegateCache Instance = new DelegateCache();

        public static global::System.Func<DeviceProfile, ushort>? CanonicalPidSelector;

        public static global::System.Func<PairingTracker.PairingSlot, bool>? IsActiveSlotSelector;

        public static global::System.Func<PairingTracker.PairingSlot, bool>? IsIdleSlotSelector;

        public static global::System.Func<PairingTracker.PairingSlot, bool>? IsOccupiedSlotSelector;

        public static global::System.Func<PairingTracker.PairingSlot, string>? DescribeSlotSelector;

        public static global::System.Func<DeviceProfile, ushort>? ModelPidSelector;

        internal ushort GetCanonicalPid(DeviceProfile model)
        {
            return model.CanonicalPid;
        }

        /// <summary>
        /// Status 1 is what IsPaired maps to false and FindPairingEntry requires for a match.
        /// </summary>
        internal bool IsActive(PairingTracker.PairingSlot slot)
        {
            return slot.Status == 1;
        }

        internal bool IsIdle(PairingTracker.PairingSlot slot)
        {
            return slot.Status == 0;
        }

        /// <summary>
        /// Any non-zero status counts as occupied when FindPairingEntry collects candidates.
        /// </summary>
        internal bool IsOccupied(PairingTracker.PairingSlot slot)
        {
            return slot.Status != 0;
        }

        /// <summary>
        /// Formats the index, the pid and the status with StringTable separators and format strings
        /// for the Reload log.
        /// </summary>
        internal string DescribeSlot(PairingTracker.PairingSlot slot)
        {
            global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler text = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(2, 3);
            text.AppendFormatted(slot.Index);
            text.AppendLiteral(StringTable.VO());
            text.AppendFormatted(slot.Pid, StringTable.hW());
            text.AppendLiteral(StringTable.hv());
            text.AppendFormatted(slot.Status, StringTable.aBN());
            return text.ToStringAndClear();
        }

        internal ushort GetModelPid(DeviceProfile model)
        {
            return model.CanonicalPid;
        }
    }

    /// <summary>
    /// Carries the tracker and a fixed list so each slot is resolved with that list's mode.
    /// </summary>
    private sealed class ModelsClosure
    {
        public PairingTracker Owner;

        public PairingList List;

        internal DeviceProfile? GetModel(PairingSlot slot)
        {
            return Owner.ResolveModel(slot, List.Mode);
        }
    }

    private sealed class SlotMatchClosure
    {
        public PairingTracker Owner;

        public PairingList List;

        public DeviceProfile Model;

        /// <summary>
        /// True only when the slot resolves to a profile whose canonical pid equals the model's. An
        /// unresolved slot never matches.
        /// </summary>
        internal bool MatchesModel(PairingSlot slot)
        {
            global::System.Nullable<int> slotPid;
            int modelPid;
            global::System.Nullable<ushort> resolvedPid = Owner.ResolveModel(slot, List.Mode)?.CanonicalPid;
            global::System.Nullable<int> widenedPid;
            if (!resolvedPid.HasValue)
            {
                global::System.Nullable<int> none;
                none = default;
                widenedPid = none;
            }
            else
            {
                widenedPid = new global::System.Nullable<int>(resolvedPid.GetValueOrDefault());
            }
            slotPid = widenedPid;
            modelPid = Model.CanonicalPid;
            return slotPid.GetValueOrDefault() == modelPid && slotPid.HasValue;
        }
    }

    private sealed class DomainMatchClosure
    {
        public PairingTracker Owner;

        public byte? Domain2;

        /// <summary>
        /// A slot whose pid has no standard profile has an unknown domain and is kept as a possible
        /// match.
        /// </summary>
        internal bool MatchesDomain(PairingSlot slot)
        {
            byte domain;
            global::System.Nullable<byte> slotDomain = Owner.GetTransactionDomain(slot.Pid);
            if (slotDomain.HasValue)
            {
                domain = slotDomain.GetValueOrDefault();
                // FindPairingEntry has already checked that Domain2 has a value before this filter
                // runs.
                return domain == Domain2!.Value;
            }
            return true;
        }
    }

    private sealed class ReadClosure
    {
        public PairingTracker Owner;

        public PairingMode Mode2;

        public global::System.Threading.CancellationToken Token;

        /// <summary>
        /// Runs one query on the given device. The device path and HID flag are stored only when a
        /// list came back, so failed attempts leave the previous values in place.
        /// </summary>
        internal PairingList? ReadDevice(global::HidSharp.HidDevice device, bool usedHid, int reportLength, global::System.Action<byte[]> write, global::System.Action<byte[]> read)
        {
            PairingList? list = Owner.QueryPairingList(Mode2, reportLength, write, read, Token);
            if (list != null)
            {
                Owner.lastDevicePath = device.DevicePath;
                Owner.lastUsedHid = usedHid;
            }
            return list;
        }
    }

    /// <summary>
    /// Write and read actions for one exchange. Command is passed on as the report length to
    /// QueryPairingList and Exchange.
    /// </summary>
    private struct ExchangeState
    {
        public int Command;

        public global::System.Action<byte[]> WriteReport;

        public global::System.Action<byte[]> ReadReport;
    }

    private sealed partial class PairingSyncClosure
    {
        public PairingTracker Owner;

        public global::System.Threading.CancellationToken Token;

        public PairingEntry Entry;

        public DeviceProfile Model;

        public global::System.Func<DeviceProfile, (DeviceProfile model, PairingEntry? pairing)> ModelPairSelector;

        /// <summary>
        /// Re-reads the list, starting with Standard and trying Extended and then Legacy as the
        /// entry's mode allows. When a list arrives it updates Latest and records which models
        /// vanished and which entries changed.
        /// </summary>
        internal PairingList? ReadWithFallback(ref ExchangeState state)
        {
            PairingList? list = Owner.QueryPairingList(PairingTracker.PairingMode.Standard, state.Command, state.WriteReport, state.ReadReport, Token);
            if (list == null && Entry.Mode != PairingTracker.PairingMode.Standard)
            {
                list = Owner.QueryPairingList(PairingTracker.PairingMode.Extended, state.Command, state.WriteReport, state.ReadReport, Token);
            }
            if (list == null && Entry.Mode == PairingTracker.PairingMode.Legacy)
            {
                list = Owner.QueryPairingList(PairingTracker.PairingMode.Legacy, state.Command, state.WriteReport, state.ReadReport, Token);
            }
            if (list != null)
            {
                (DeviceProfile, PairingEntry?)[] previous = global::System.Linq.Enumerable.ToArray<(DeviceProfile, PairingEntry?)>(global::System.Linq.Enumerable.Select<DeviceProfile, (DeviceProfile, PairingEntry?)>(Owner.Models, ModelPairSelector ?? (ModelPairSelector = new global::System.Func<DeviceProfile, (DeviceProfile, PairingTracker.PairingEntry?)>(PairModel))));
                Owner.Latest = list;
                global::System.Collections.Generic.HashSet<ushort> currentPids = global::System.Linq.Enumerable.ToHashSet<ushort>(global::System.Linq.Enumerable.Select<DeviceProfile, ushort>(Owner.Models, (DelegateCache.ModelPidSelector ?? (DelegateCache.ModelPidSelector = new global::System.Func<DeviceProfile, ushort>(DelegateCache.Instance.GetModelPid)))!));
                (DeviceProfile, PairingEntry?)[] pairs = previous;
                for (int i = 0; i < pairs.Length; i++)
                {
                    var (previousModel, previousEntry) = pairs[i];
                    // A model is marked unpaired only when the new list is complete and no longer
                    // contains its canonical pid.
                    if (Owner.HasCompletePairingList && !currentPids.Contains(previousModel.CanonicalPid))
                    {
                        Owner.unpairedPids.Add(previousModel.CanonicalPid);
                    }
                    if (previousEntry.HasValue)
                    {
                        PairingEntry oldEntry = previousEntry.GetValueOrDefault();
                        global::System.Nullable<PairingTracker.PairingEntry> newEntry = Owner.FindPairingEntry(previousModel);
                        PairingEntry expected = oldEntry;
                        // Example: an entry first found at slot index 2 now resolves at index 3,
                        // or not at all. Either way it is added to invalidatedEntries, so
                        // MatchesEntry rejects it until Reload.
                        if (!newEntry.HasValue || newEntry.GetValueOrDefault() != expected)
                        {
                            Owner.invalidatedEntries.Add(oldEntry);
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Pairs a model with its entry from the current Latest. ReadWithFallback calls it before
        /// replacing the list.
        /// </summary>
        internal (DeviceProfile, PairingEntry?) PairModel(DeviceProfile model)
        {
            return (model, Owner.FindPairingEntry(model));
        }

        /// <summary>
        /// Sends a frame with target 7 and length field 2, using state.Command as the report
        /// length.
        /// </summary>
        internal byte[]? SendFrame(byte header, byte command, ref ExchangeState state)
        {
            return PairingTracker.Exchange(header, 7, command, 2, state.Command, state.WriteReport, state.ReadReport, Token);
        }
    }
}
