/*
 * Holds a built-in catalog of USB devices and answers lookups against it by vendor and product ID.
 * Each entry has its own vendor ID, a wired product ID and zero or more receiver ID pairs. The
 * catalog is one static list that EnsureLoaded fills on first use, and every lookup here calls it
 * before reading the list. FindDevice and FindMatch scan the list in insertion order and stop at
 * the first entry whose wired pair or any receiver pair matches, so the order of the Add calls
 * decides which entry wins when a pair is shared. FindMatch also wraps the hit in a DeviceMatch
 * that records whether it came through the wired ID or a receiver. TryResolveWiredPid,
 * IsReceiverPair and ResolveName read only three constants, never the list, to single out two
 * product IDs under one vendor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceCatalog
{
    public static partial class DeviceRegistry
    {
        /// <summary>
        /// Shared catalog, filled in place by EnsureLoaded and never cleared here. The readonly
        /// modifier fixes only the reference, so entries are added to this same list instance.
        /// Callers get a copy from GetDevices or single entries from the finders, never the list
        /// itself.
        /// </summary>
        private static readonly List<UsbDevice> devices = new();

        /// <summary>
        /// Becomes true only after EnsureLoaded has added every entry, and nothing here resets it,
        /// so the list is filled once per process. While it is false, every lookup enters
        /// EnsureLoaded first.
        /// </summary>
        private static bool loaded = false;

        /// <summary>
        /// Immutable result of FindMatch: the matched catalog entry, how it matched and, for a
        /// receiver hit, the receiver entry that matched. Equality compares all three fields, so
        /// two matches on the same device through different receivers are unequal. A default
        /// instance has null Device and Receiver and Kind Unspecified.
        /// </summary>
        public readonly struct DeviceMatch : IEquatable<DeviceMatch>
        {
            private readonly UsbDevice device;

            private readonly MatchKind kind;

            private readonly ReceiverEntry receiver;

            /// <summary>
            /// Parameter names are capitalised like the properties. A wired match passes null for
            /// Receiver.
            /// </summary>
            public DeviceMatch(UsbDevice Device, MatchKind Kind, ReceiverEntry Receiver)
            {
                device = Device;
                kind = Kind;
                receiver = Receiver;
            }

            /// <summary>
            /// Each property reads its backing field. The init accessors let an initializer or a
            /// with expression set a member while the value is being created, and the struct cannot
            /// change after that.
            /// </summary>
            public UsbDevice Device
            {
                get
                {
                    return device;
                }

                init
                {
                    device = value;
                }
            }

            public MatchKind Kind
            {
                get
                {
                    return kind;
                }

                init
                {
                    kind = value;
                }
            }

            public ReceiverEntry Receiver
            {
                get
                {
                    return receiver;
                }

                init
                {
                    receiver = value;
                }
            }

            /// <summary>
            /// Text form: two string-table prefixes, then the members written by PrintMembers, a
            /// space and a closing brace. PrintMembers always returns true, so the space is always
            /// added and the text always ends in " }".
            /// </summary>
            public override string ToString()
            {
                StringBuilder builder = new();
                builder.Append(Localization.StringTable.CNf());
                builder.Append(Localization.StringTable.RE());

                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            /// <summary>
            /// Writes each member after its string-table label. Device and Receiver go through
            /// StringBuilder.Append(object), which uses their ToString and writes nothing for null,
            /// as with the receiver of a wired match. Kind is written by its enum name, for example
            /// Receiver2. The method returns true unconditionally.
            /// </summary>
            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append(Localization.StringTable.aUk());
                builder.Append(Device);
                builder.Append(Localization.StringTable.aHg());
                builder.Append(Kind.ToString());
                builder.Append(Localization.StringTable.aff());
                builder.Append(Receiver);
                return true;
            }

            /// <summary>
            /// Defined through ==, which is defined through Equals(DeviceMatch), so all equality
            /// paths agree and follow any change to that one method.
            /// </summary>
            public static bool operator !=(DeviceMatch left, DeviceMatch right)
            {
                return !(left == right);
            }

            public static bool operator ==(DeviceMatch left, DeviceMatch right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Combines the three field hashes as (h(device) * -1521134295 + h(kind)) * -1521134295
            /// + h(receiver), and the products may overflow and wrap in the default unchecked
            /// context. EqualityComparer&lt;T&gt;.Default hashes null as 0, so a wired match's hash
            /// depends only on device and kind. It uses the same comparers as Equals, so equal
            /// matches hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return (EqualityComparer<UsbDevice>.Default.GetHashCode(device) * -1521134295 + EqualityComparer<MatchKind>.Default.GetHashCode(kind)) * -1521134295 + EqualityComparer<ReceiverEntry>.Default.GetHashCode(receiver);
            }

            /// <summary>
            /// Only a boxed DeviceMatch can be equal. Null or any other type fails the type test
            /// before the unboxing cast runs.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is DeviceMatch && Equals((DeviceMatch)obj);
            }

            /// <summary>
            /// Compares the fields with the default comparers, which use UsbDevice's and
            /// ReceiverEntry's own Equals. It stops at the first field that differs.
            /// </summary>
            public bool Equals(DeviceMatch other)
            {
                return
                    EqualityComparer<UsbDevice>.Default.Equals(device, other.device) &&
                    EqualityComparer<MatchKind>.Default.Equals(kind, other.kind) &&
                    EqualityComparer<ReceiverEntry>.Default.Equals(receiver, other.receiver);
            }

            /// <summary>
            /// Supports var (device, kind, receiver) = match; the values come from the properties
            /// and so equal the fields.
            /// </summary>
            public void Deconstruct(out UsbDevice Device, out MatchKind Kind, out ReceiverEntry Receiver)
            {
                Device = this.Device;
                Kind = this.Kind;
                Receiver = this.Receiver;
            }
        }

        /// <summary>
        /// Loads the catalog if needed and returns a new list holding the same entries. Adding to
        /// or removing from the result leaves the catalog untouched, but the UsbDevice objects
        /// themselves are shared with it.
        /// </summary>
        public static List<UsbDevice> GetDevices()
        {
            EnsureLoaded();
            return new List<UsbDevice>(devices);
        }

        /// <summary>
        /// Returns the first entry, in insertion order, whose own vendor and wired product ID match
        /// or whose receivers include the pair, and null when none does. FindMatch uses the same
        /// scan and stopping rule, so keep the two in step or they will pick different entries.
        /// Example: (0x373B, 0x10C9) is a receiver on many entries, but the one with wired ID
        /// 0x1115 is added first, so it is always the one returned.
        /// </summary>
        public static UsbDevice FindDevice(ushort vendorId, ushort productId)
        {
            EnsureLoaded();

            foreach (UsbDevice device in devices)
            {
                // The wired test runs before that entry's receivers. An earlier entry's receiver
                // still beats a later entry's wired ID, because the outer loop is over entries.
                if (device.VendorId == vendorId && device.WiredPid == productId)
                {
                    return device;
                }

                foreach (ReceiverEntry receiver in device.Receivers)
                {
                    if (receiver.VendorId == vendorId && receiver.ProductId == productId)
                    {
                        return device;
                    }
                }
            }

            // An unknown pair gives null, not an exception, so callers must check the result.
            return null;
        }

        /// <summary>
        /// Records how a DeviceMatch was found: Device2 for the entry's own vendor and wired
        /// product ID, Receiver2 for one of its receivers. FindMatch never produces Unspecified
        /// (0); it appears only in a default DeviceMatch.
        /// </summary>
        public enum MatchKind
        {
            Unspecified = 0,
            Device2 = 1,
            Receiver2 = 2
        }

        /// <summary>
        /// Vendor ID under which TryResolveWiredPid and ResolveName treat the two product IDs below
        /// as one.
        /// </summary>
        private const ushort AliasVendorId = 0x373B;

        /// <summary>
        /// Product ID that both pairs resolve to. The catalog also uses it as a receiver product ID
        /// on several entries.
        /// </summary>
        private const ushort CanonicalPid = 0x11A7;

        /// <summary>
        /// Product ID that TryResolveWiredPid folds into CanonicalPid and the only one
        /// IsReceiverPair accepts. The catalog lists it as the wired ID of one entry.
        /// </summary>
        private const ushort AliasedPid = 0x11A6;

        /// <summary>
        /// Returns true with CanonicalPid when the vendor is AliasVendorId and the product is
        /// either constant; any other pair returns false with its product ID unchanged. Example:
        /// (0x373B, 0x11A6) gives 0x11A7 and true, (0x373B, 0x1012) gives 0x1012 and false, and
        /// (0x3554, 0x11A6) gives 0x11A6 and false because the vendor must match too. It never
        /// reads the catalog, so it needs no EnsureLoaded call.
        /// </summary>
        public static bool TryResolveWiredPid(ushort vendorId, ushort productId, out ushort resolvedPid)
        {
            if (vendorId == AliasVendorId && (productId == CanonicalPid || productId == AliasedPid))
            {
                resolvedPid = CanonicalPid;
                return true;
            }

            // The out parameter is assigned on every path, so callers may use resolvedPid even
            // when the method returns false.
            resolvedPid = productId;
            return false;
        }

        /// <summary>
        /// Narrower than TryResolveWiredPid: it is true only for AliasVendorId with AliasedPid.
        /// (0x373B, 0x11A7) gives false here even though it resolves there.
        /// </summary>
        public static bool IsReceiverPair(ushort vendorId, ushort productId)
        {
            return vendorId == AliasVendorId && productId == AliasedPid;
        }

        /// <summary>
        /// For both pairs TryResolveWiredPid accepts, returns one fixed string-table entry, the
        /// same one that names the catalog entry with wired ID 0x11A6. Every other pair gets the
        /// name argument back as passed, null included.
        /// </summary>
        public static string ResolveName(ushort vendorId, ushort productId, string name)
        {
            return TryResolveWiredPid(vendorId, productId, out _) ? Localization.StringTable.BOC() : name;
        }

        /// <summary>
        /// Scans like FindDevice but also reports how the entry matched. A wired hit gives Device2
        /// with a null Receiver, and a receiver hit gives Receiver2 with the ReceiverEntry that
        /// matched. It returns null when nothing matches. Example: (0x3554, 0xF505) is listed only
        /// as a receiver of one entry, so the result is that entry with Receiver2 and that
        /// receiver.
        /// </summary>
        public static DeviceMatch? FindMatch(ushort vendorId, ushort productId)
        {
            EnsureLoaded();

            foreach (UsbDevice device in devices)
            {
                if (device.VendorId == vendorId && device.WiredPid == productId)
                {
                    return new DeviceMatch(device, MatchKind.Device2, null);
                }

                foreach (ReceiverEntry receiver in device.Receivers)
                {
                    if (receiver.VendorId == vendorId && receiver.ProductId == productId)
                    {
                        return new DeviceMatch(device, MatchKind.Receiver2, receiver);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new set on each call, so callers may change it freely. The set starts with five
        /// fixed vendor IDs, all of which also occur in the catalog, and these are returned
        /// whatever ProductFilter says. The loop then adds every receiver's vendor, and adds an
        /// entry's own vendor only when ProductFilter.HasNoWiredId returns false for its vendor and
        /// wired ID. Example: 0x3151 is not seeded and has no receivers, so it appears only if that
        /// filter returns false for one of its two entries.
        /// </summary>
        public static HashSet<ushort> GetVendorIds()
        {
            EnsureLoaded();
            // The HashSet ignores the repeats the loop adds, such as 0x373B from most entries.
            HashSet<ushort> vendorIds = new() { 0x373B, 0x3554, 0x391D, 0x320F, 0x258A };

            foreach (UsbDevice device in devices)
            {
                if (!ProductFilter.HasNoWiredId(device.VendorId, device.WiredPid))
                {
                    vendorIds.Add(device.VendorId);
                }

                // Receiver vendors skip the filter, so a receiver's vendor is included even when
                // the entry's own vendor is filtered out.
                foreach (ReceiverEntry receiver in device.Receivers)
                {
                    vendorIds.Add(receiver.VendorId);
                }
            }

            return vendorIds;
        }

        /// <summary>
        /// Fills the catalog on first use and returns at once afterwards. Each entry takes the next
        /// ID from nextId, so its position fixes its ID, and inserting, removing or reordering
        /// lines renumbers every later entry. Position also decides which entry lookups return for
        /// repeated pairs.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }

            // 0xBB8 is 3000, so the first entry gets 3000, the second 3001, and so on, one per
            // Add.
            uint nextId = 0xBB8;

            devices.Add(new UsbDevice(Localization.StringTable.BqR(), nextId++, 0x320F, 0x5088, Localization.StringTable.Oy(), Localization.StringTable.Bqr(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqS(), nextId++, 0x391D, 0x2A03, Localization.StringTable.Oy(), Localization.StringTable.Bqs(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqT(), nextId++, 0x258A, 0x024F, Localization.StringTable.Oy(), Localization.StringTable.Bqt(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqU(), nextId++, 0x3151, 0x5055, Localization.StringTable.Oy(), Localization.StringTable.Bqu(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqV(), nextId++, 0x3151, 0x5038, Localization.StringTable.Oy(), Localization.StringTable.Bqv(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqW(), nextId++, 0x373B, 0x1012, Localization.StringTable.Oy(), Localization.StringTable.Bqw(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BqX(), nextId++, 0x373B, 0x111F, Localization.StringTable.Oy(), Localization.StringTable.Bqx(), null));
            // Wired product ID 0x0000, so a lookup for (0x373B, 0x0000) returns this entry as a
            // wired match. Its receiver 0x11DC appears on no other entry.
            devices.Add(new UsbDevice(Localization.StringTable.BOy(), nextId++, 0x373B, 0x0000, Localization.StringTable.Oy(), Localization.StringTable.BqY(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.Bqy(), 0x373B, 0x11DC)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BqZ(), nextId++, 0x373B, 0x1216, Localization.StringTable.Oy(), Localization.StringTable.Bqz(), null));
            // First entry with receiver (0x373B, 0x10C9), so lookups for that pair return this
            // entry and never the later entries that share it.
            devices.Add(new UsbDevice(Localization.StringTable.BRA(), nextId++, 0x373B, 0x1115, Localization.StringTable.BRa(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnd(), nextId++, 0x373B, 0x1157, Localization.StringTable.BRC(), Localization.StringTable.BRB(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRc(), nextId++, 0x373B, 0x1116, Localization.StringTable.BRC(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            // First entry with receiver (0x373B, 0x101B), so lookups for that pair return this
            // entry ahead of the many later entries that list it.
            devices.Add(new UsbDevice(Localization.StringTable.Bnj(), nextId++, 0x373B, 0x1117, Localization.StringTable.BRD(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRE(), nextId++, 0x373B, 0x1135, Localization.StringTable.BRe(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bny(), nextId++, 0x373B, 0x1119, Localization.StringTable.BRF(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            // First entry with receiver (0x373B, 0x11A7), the CanonicalPid pair. FindMatch returns
            // this entry as Receiver2 for that pair, never the later ones that share it.
            devices.Add(new UsbDevice(Localization.StringTable.Bnz(), nextId++, 0x373B, 0x11B6, Localization.StringTable.BRF(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnL(), nextId++, 0x373B, 0x11DD, Localization.StringTable.BRD(), Localization.StringTable.BRB(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRf(), nextId++, 0x373B, 0x11A5, Localization.StringTable.BRG(), Localization.StringTable.BRg(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            // Its wired ID is AliasedPid, and its name is the string ResolveName substitutes for
            // both alias IDs. A lookup for (0x373B, 0x11A6) returns this entry as Device2.
            devices.Add(new UsbDevice(Localization.StringTable.BOC(), nextId++, 0x373B, 0x11A6, Localization.StringTable.BRF(), Localization.StringTable.BRg(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            // First entry with receiver (0x373B, 0x1031), so the later entries that share it are
            // not returned for that pair.
            devices.Add(new UsbDevice(Localization.StringTable.BnW(), nextId++, 0x373B, 0x1045, Localization.StringTable.BRF(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1031)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnX(), nextId++, 0x373B, 0x105B, Localization.StringTable.BRF(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1031)
            }));
            // Has two receivers. (0x373B, 0x101B) already matched an earlier entry, so only
            // (0x373B, 0x101A), first listed here, leads a receiver lookup to this entry.
            devices.Add(new UsbDevice(Localization.StringTable.BnO(), nextId++, 0x373B, 0x1014, Localization.StringTable.BRG(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bno(), nextId++, 0x373B, 0x1015, Localization.StringTable.BRG(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnV(), nextId++, 0x373B, 0x103C, Localization.StringTable.BRF(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnt(), nextId++, 0x373B, 0x102E, Localization.StringTable.BRF(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1031)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BOB(), nextId++, 0x373B, 0x11E4, Localization.StringTable.BRF(), Localization.StringTable.BRH(), null));
            devices.Add(new UsbDevice(Localization.StringTable.Bnu(), nextId++, 0x373B, 0x1030, Localization.StringTable.BRF(), Localization.StringTable.BRh(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnE(), nextId++, 0x373B, 0x11AA, Localization.StringTable.BRC(), Localization.StringTable.BRI(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BnR(), nextId++, 0x373B, 0x1086, Localization.StringTable.BRG(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRi(), nextId++, 0x373B, 0x110E, Localization.StringTable.BRC(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRJ(), nextId++, 0x373B, 0x110D, Localization.StringTable.BRa(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnK(), nextId++, 0x373B, 0x1158, Localization.StringTable.BRD(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRj(), nextId++, 0x373B, 0x1149, Localization.StringTable.BRe(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnr(), nextId++, 0x373B, 0x10AC, Localization.StringTable.BRG(), Localization.StringTable.BRI(), null));
            devices.Add(new UsbDevice(Localization.StringTable.Bnx(), nextId++, 0x373B, 0x1087, Localization.StringTable.BRF(), Localization.StringTable.BRI(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRK(), nextId++, 0x373B, 0x1083, Localization.StringTable.BRG(), Localization.StringTable.BRk(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRL(), nextId++, 0x373B, 0x1081, Localization.StringTable.BRF(), Localization.StringTable.BRk(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRl(), nextId++, 0x373B, 0x10E6, Localization.StringTable.BRM(), Localization.StringTable.BRm(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRN(), nextId++, 0x373B, 0x10E7, Localization.StringTable.BRe(), Localization.StringTable.BRm(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRn(), nextId++, 0x373B, 0x10E8, Localization.StringTable.BRC(), Localization.StringTable.BRm(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRO(), nextId++, 0x373B, 0x1178, Localization.StringTable.Oy(), Localization.StringTable.BRo(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BnY(), nextId++, 0x373B, 0x10E9, Localization.StringTable.BRF(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            // First entry with receiver (0x373B, 0x1085); the later entries that share it,
            // including some under vendor 0x3554, are not returned for that pair.
            devices.Add(new UsbDevice(Localization.StringTable.BNx(), nextId++, 0x373B, 0x113E, Localization.StringTable.BRa(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnP(), nextId++, 0x373B, 0x1016, Localization.StringTable.BRG(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnp(), nextId++, 0x373B, 0x1017, Localization.StringTable.BRG(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRP(), nextId++, 0x373B, 0x1106, Localization.StringTable.BRa(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BOx(), nextId++, 0x373B, 0x1107, Localization.StringTable.BRC(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnD(), nextId++, 0x373B, 0x113F, Localization.StringTable.BRC(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnU(), nextId++, 0x373B, 0x102F, Localization.StringTable.BRF(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnv(), nextId++, 0x373B, 0x103D, Localization.StringTable.BRF(), Localization.StringTable.BRo(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BOb(), nextId++, 0x373B, 0x11E7, Localization.StringTable.BRF(), Localization.StringTable.BRo(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRp(), nextId++, 0x373B, 0x115C, Localization.StringTable.BRC(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRq(), nextId++, 0x373B, 0x115B, Localization.StringTable.BRa(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRR(), nextId++, 0x373B, 0x11A4, Localization.StringTable.BRD(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRr(), nextId++, 0x373B, 0x10FD, Localization.StringTable.BRG(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRS(), nextId++, 0x373B, 0x10FE, Localization.StringTable.BRF(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRs(), nextId++, 0x373B, 0x115D, Localization.StringTable.BRe(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BOa(), nextId++, 0x373B, 0x11CF, Localization.StringTable.BRF(), Localization.StringTable.BRQ(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnQ(), nextId++, 0x373B, 0x1018, Localization.StringTable.BRG(), Localization.StringTable.BRT(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnq(), nextId++, 0x373B, 0x1019, Localization.StringTable.BRG(), Localization.StringTable.BRT(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnw(), nextId++, 0x373B, 0x104A, Localization.StringTable.BRF(), Localization.StringTable.BRT(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x101A),
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BOD(), nextId++, 0x373B, 0x11CC, Localization.StringTable.BRF(), Localization.StringTable.BRg(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x11A7)
            }));
            // (0x3554, 0xF506) is also the wired pair of three later entries that have no
            // receivers. Lookups stop here, so those three are reached only through GetDevices.
            devices.Add(new UsbDevice(Localization.StringTable.BRt(), nextId++, 0x3554, 0xF506, Localization.StringTable.BRa(), Localization.StringTable.BRU(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRu(), nextId++, 0x3554, 0xF502, Localization.StringTable.BRa(), Localization.StringTable.BRV(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRv(), nextId++, 0x3554, 0xF506, Localization.StringTable.BRa(), Localization.StringTable.BRW(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRw(), nextId++, 0x3554, 0xF506, Localization.StringTable.BRa(), Localization.StringTable.BRX(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRx(), nextId++, 0x3554, 0xF506, Localization.StringTable.BRa(), Localization.StringTable.BRY(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BRy(), nextId++, 0x373B, 0x114B, Localization.StringTable.BRC(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRZ(), nextId++, 0x373B, 0x114A, Localization.StringTable.BRa(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnk(), nextId++, 0x373B, 0x11AB, Localization.StringTable.BRD(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x101B)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BRz(), nextId++, 0x373B, 0x114C, Localization.StringTable.BRe(), Localization.StringTable.BRH(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x10C9)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BrA(), nextId++, 0x3554, 0xF50A, Localization.StringTable.BRa(), Localization.StringTable.Bra(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BrB(), nextId++, 0x391D, 0x1A05, Localization.StringTable.Oy(), Localization.StringTable.Brb(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BrC(), nextId++, 0x391D, 0x1A01, Localization.StringTable.Oy(), Localization.StringTable.Brc(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BNw(), nextId++, 0x373B, 0x103F, Localization.StringTable.BRa(), Localization.StringTable.BrD(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1040)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BNX(), nextId++, 0x373B, 0x104B, Localization.StringTable.BRa(), Localization.StringTable.BrD(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1040)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bns(), nextId++, 0x373B, 0x103E, Localization.StringTable.BRG(), Localization.StringTable.BrD(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1040)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnT(), nextId++, 0x373B, 0x104C, Localization.StringTable.BRG(), Localization.StringTable.BrD(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x1040)
            }));
            // Its own vendor is 0x3554 but its receiver is under 0x373B, and GetVendorIds counts
            // the receiver's vendor as well. (0x3554, 0xF58F) repeats as the wired pair of two
            // later entries whose only receiver, (0x373B, 0x1085), already matched an earlier
            // entry, so lookups never return those two.
            devices.Add(new UsbDevice(Localization.StringTable.BNW(), nextId++, 0x3554, 0xF58F, Localization.StringTable.BRa(), Localization.StringTable.BCN(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Brd(), nextId++, 0x373B, 0x1065, Localization.StringTable.BRC(), Localization.StringTable.BCN(), null));
            // First of three entries with wired pair (0x3554, 0xF58C) and receiver (0x3554,
            // 0xF58A), so lookups for either pair stop here. The next two are reached by lookup
            // only through their second receivers, 0xF505 and 0xF58D.
            devices.Add(new UsbDevice(Localization.StringTable.BNV(), nextId++, 0x3554, 0xF58C, Localization.StringTable.BRa(), Localization.StringTable.BrE(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x3554, 0xF58A)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bre(), nextId++, 0x3554, 0xF58C, Localization.StringTable.BRa(), Localization.StringTable.BrF(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x3554, 0xF58A),
                new ReceiverEntry(Localization.StringTable.Brf(), 0x3554, 0xF505)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BNv(), nextId++, 0x3554, 0xF58C, Localization.StringTable.BRa(), Localization.StringTable.BrF(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x3554, 0xF58A),
                new ReceiverEntry(Localization.StringTable.Brf(), 0x3554, 0xF58D)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bna(), nextId++, 0x373B, 0x11D2, Localization.StringTable.BRa(), Localization.StringTable.BCN(), null));
            devices.Add(new UsbDevice(Localization.StringTable.BNn(), nextId++, 0x373B, 0x1084, Localization.StringTable.BRe(), Localization.StringTable.BCN(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.Bnb(), nextId++, 0x3554, 0xF58F, Localization.StringTable.BRC(), Localization.StringTable.BrG(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            devices.Add(new UsbDevice(Localization.StringTable.BnC(), nextId++, 0x3554, 0xF58F, Localization.StringTable.BRC(), Localization.StringTable.Brg(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRb(), 0x373B, 0x1085)
            }));
            // Last entry; its receiver (0x373B, 0x12F5) is on no other entry. Adding new entries
            // after it leaves every earlier ID unchanged.
            devices.Add(new UsbDevice(Localization.StringTable.BrH(), nextId++, 0x373B, 0x1312, Localization.StringTable.Oy(), Localization.StringTable.Brh(), new List<ReceiverEntry>
            {
                new ReceiverEntry(Localization.StringTable.BRd(), 0x373B, 0x12F5)
            }));

            // Marks the catalog complete, so later calls return at the top without adding
            // anything.
            loaded = true;
        }
    }
}
