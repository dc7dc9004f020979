/*
 * Decodes battery replies from a fixed catalog of accessories into BatteryStatus values.
 * AccessoryCatalog.Accessories is built once by BuildProfiles, with one ReportSpec per product id.
 * Each spec ties a display name, a kind and a ReportLayout to the report id, length and command
 * byte used in the exchange. TryParse takes one of those specs and a raw reply and checks the
 * length, report id and command against the spec. It then reads the level and charging flag at
 * byte offsets chosen by the layout. BatteryStatus is an immutable value with value equality, and
 * per-part levels that a layout does not supply stay at -1.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Localization;

namespace DeviceProtocol
{
    /// <summary>
    /// Immutable battery reading. Percent is the overall level and Charging its flag. Left, Right,
    /// Case and Secondary are per-part levels that the constructor defaults to -1; TryParse also
    /// sets a part to -1 when its reply bytes mark it absent.
    /// </summary>
    internal readonly struct BatteryStatus : IEquatable<BatteryStatus>
    {
        private readonly int percent;
        private readonly bool charging;
        private readonly int left;
        private readonly int right;
        private readonly int @case;
        private readonly int secondary;
        private readonly bool secondaryCharging;
        public BatteryStatus(int Percent, bool Charging, int Left = -1, int Right = -1, int Case = -1, int Secondary = -1, bool SecondaryCharging = false)
        {
            percent = Percent;
            charging = Charging;
            left = Left;
            right = Right;
            @case = Case;
            secondary = Secondary;
            secondaryCharging = SecondaryCharging;
        }
        public int Percent
        {
            get
            {
                return percent;
            }
            init
            {
                percent = value;
            }
        }
        public bool Charging
        {
            get
            {
                return charging;
            }
            init
            {
                charging = value;
            }
        }
        public int Left
        {
            get
            {
                return left;
            }
            init
            {
                left = value;
            }
        }
        public int Right
        {
            get
            {
                return right;
            }
            init
            {
                right = value;
            }
        }
        public int Case
        {
            get
            {
                return @case;
            }
            init
            {
                @case = value;
            }
        }
        public int Secondary
        {
            get
            {
                return secondary;
            }
            init
            {
                secondary = value;
            }
        }
        public bool SecondaryCharging
        {
            get
            {
                return secondaryCharging;
            }
            init
            {
                secondaryCharging = value;
            }
        }
        /// <summary>
        /// Builds record-style text: a prefix from StringTable, the name-value pairs from
        /// PrintMembers, then a space and a closing brace. The space is always added because
        /// PrintMembers always returns true.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.LookupString3451());
            stringBuilder.Append(StringTable.CachedString1776());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Appends the seven properties in declaration order, each after a label string from
        /// StringTable. Values use their default ToString, so an absent part prints as -1.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(StringTable.GetString3227());
            builder.Append(Percent.ToString());
            builder.Append(StringTable.LookupString3452());
            builder.Append(Charging.ToString());
            builder.Append(StringTable.LookupString2718());
            builder.Append(Left.ToString());
            builder.Append(StringTable.GetString2577());
            builder.Append(Right.ToString());
            builder.Append(StringTable.LookupString3453());
            builder.Append(Case.ToString());
            builder.Append(StringTable.LookupString3454());
            builder.Append(Secondary.ToString());
            builder.Append(StringTable.LookupString3455());
            builder.Append(SecondaryCharging.ToString());
            return true;
        }
        public static bool operator !=(BatteryStatus left, BatteryStatus right)
        {
            return !(left == right);
        }
        public static bool operator ==(BatteryStatus left, BatteryStatus right)
        {
            return left.Equals(right);
        }
        /// <summary>
        /// Combines the hashes of all seven fields in the same order Equals compares them, so equal
        /// readings hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((EqualityComparer<int>.Default.GetHashCode(percent) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(charging)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(left)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(right)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(@case)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(secondary)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(secondaryCharging);
        }
        public override bool Equals(object? obj)
        {
            return obj is BatteryStatus other && Equals(other);
        }
        /// <summary>
        /// Equal only when all seven fields match. Two readings with the same Percent but a
        /// different Left, for example, are unequal.
        /// </summary>
        public bool Equals(BatteryStatus other)
        {
            if (EqualityComparer<int>.Default.Equals(percent, other.percent) && EqualityComparer<bool>.Default.Equals(charging, other.charging) && EqualityComparer<int>.Default.Equals(left, other.left) && EqualityComparer<int>.Default.Equals(right, other.right) && EqualityComparer<int>.Default.Equals(@case, other.@case) && EqualityComparer<int>.Default.Equals(secondary, other.secondary))
            {
                return EqualityComparer<bool>.Default.Equals(secondaryCharging, other.secondaryCharging);
            }
            return false;
        }
        /// <summary>
        /// Copies all seven properties out in constructor order.
        /// </summary>
        public void Unpack(out int Percent, out bool Charging, out int Left, out int Right, out int Case, out int Secondary, out bool SecondaryCharging)
        {
            Percent = this.Percent;
            Charging = this.Charging;
            Left = this.Left;
            Right = this.Right;
            Case = this.Case;
            Secondary = this.Secondary;
            SecondaryCharging = this.SecondaryCharging;
        }
    }
    internal static class AccessoryCatalog
    {
        /// <summary>
        /// Builds the catalog in insertion order. The local add puts one shared StringTable prefix
        /// before every name and takes usage, report id, length and command from its defaults
        /// unless a call overrides them. Every call here passes its own kind, so the kind default
        /// is never used.
        /// </summary>
        private static IReadOnlyList<ReportSpec> BuildProfiles()
        {
            var list = new List<ReportSpec>();
            void add(int pid, string nameSuffix, ReportLayout layout, string kind = "headphones", byte command = 176, byte reportId = 0, int length = 65, uint usage = 4290772993u)
            {
                list.Add(new ReportSpec(pid, StringTable.LookupString3496() + nameSuffix, kind, layout, usage, reportId, length, command));
            }
            // These entries use the default frame: report id 0, 65 bytes and command 176.
            add(8809, StringTable.LookupString3456(), ReportLayout.KP, StringTable.GetString2116());
            add(8813, StringTable.LookupString3457(), ReportLayout.KP, StringTable.GetString2116());
            add(8754, StringTable.LookupString3458(), ReportLayout.KP, StringTable.GetString2116());
            add(8787, StringTable.LookupString3459(), ReportLayout.KP, StringTable.GetString2116());
            add(8804, StringTable.LookupString3460(), ReportLayout.KP, StringTable.GetString2116());
            add(4850, StringTable.LookupString3461(), ReportLayout.Percent0To255, StringTable.GetString2116());
            add(4854, StringTable.LookupString3462(), ReportLayout.Percent0To255, StringTable.GetString2116());
            (int, string)[] array = new (int, string)[6]
            {
                (8706, StringTable.LookupString3463()),
                (8710, StringTable.LookupString3464()),
                (8714, StringTable.LookupString3465()),
                (8762, StringTable.LookupString3466()),
                (8792, StringTable.LookupString3467()),
                (8826, StringTable.LookupString3468())
            };
            // Some suffixes in this array recur in the next one under other pids, so two specs can
            // carry the same name with different layouts.
            foreach ((int pid, string nameSuffix) in array)
            {
                add(pid, nameSuffix, ReportLayout.Percent0To255, StringTable.GetString2116());
            }
            (int, string)[] array2 = new (int, string)[8]
            {
                (8830, StringTable.LookupString3469()),
                (8856, StringTable.LookupString3470()),
                (8862, StringTable.LookupString3471()),
                (8869, StringTable.LookupString3464()),
                (8871, StringTable.LookupString3465()),
                (8873, StringTable.LookupString3466()),
                (8875, StringTable.LookupString3468()),
                (8877, StringTable.LookupString3467())
            };
            foreach ((int pid, string nameSuffix) in array2)
            {
                add(pid, nameSuffix, ReportLayout.BatteryDock, StringTable.GetString2116());
            }
            add(8722, StringTable.LookupString3472(), ReportLayout.Percent0To255, StringTable.GetString2116());
            add(8726, StringTable.LookupString3473(), ReportLayout.Percent0To255, StringTable.GetString2116());
            add(8758, StringTable.LookupString3474(), ReportLayout.Percent0To255, StringTable.GetString2116());
            // Positional overrides give command 176, report id 1 and length 64, so TryParse
            // expects a 64-byte reply whose first byte is 1.
            add(8772, StringTable.LookupString3475(), ReportLayout.Extended, StringTable.GetString2116(), 176, 1, 64);
            add(8816, StringTable.LookupString3476(), ReportLayout.Extended, StringTable.GetString2116(), 176, 1, 64);
            // Same 64-byte frame as above but with report id 6. The Detailed layout then scales
            // the level from eighths.
            add(8797, StringTable.LookupString3477(), ReportLayout.Detailed, StringTable.GetString2116(), 176, 6, 64);
            add(8983, StringTable.LookupString3478(), ReportLayout.Dual, StringTable.GetString2116());
            // Only the command differs from the defaults here: 183 instead of 176.
            add(8986, StringTable.LookupString3479(), ReportLayout.BladeLaptop, StringTable.GetString2116(), 183);
            (int, string)[] array3 = new (int, string)[8]
            {
                (6200, StringTable.LookupString3480()),
                (6264, StringTable.LookupString3481()),
                (6226, StringTable.LookupString3482()),
                (6236, StringTable.LookupString3483()),
                (6240, StringTable.LookupString3484()),
                (6232, StringTable.LookupString3485()),
                (6260, StringTable.LookupString3486()),
                (6208, StringTable.LookupString3487())
            };
            foreach ((int pid, string nameSuffix) in array3)
            {
                // Each of these passes command 210 with the default report id and length.
                add(pid, nameSuffix, ReportLayout.Percent0To31, StringTable.GetString2115(), 210);
            }
            add(6288, StringTable.LookupString3488(), ReportLayout.OpusDual, StringTable.GetString2115(), 146);
            add(6274, StringTable.LookupString3489(), ReportLayout.Naga, StringTable.GetString2115(), 146);
            // 5182 and 5195 share a name, as do 5190 and 5193 below. ReportSpec.IdentityPid maps
            // 5195 and 5193 onto the other pid of each pair.
            int[] array4 = new int[2] { 5182, 5195 };
            foreach (int pid in array4)
            {
                add(pid, StringTable.LookupString3490(), ReportLayout.NagaV2, StringTable.GetString2117(), 146);
            }
            int[] array5 = new int[2] { 5190, 5193 };
            foreach (int pid in array5)
            {
                add(pid, StringTable.LookupString3491(), ReportLayout.NagaV2, StringTable.GetString2117(), 146);
            }
            (int, string)[] array6 = new (int, string)[3]
            {
                (5668, StringTable.LookupString3492()),
                (5680, StringTable.LookupString3493()),
                (5700, StringTable.LookupString3494())
            };
            foreach ((int pid, string nameSuffix) in array6)
            {
                add(pid, nameSuffix, ReportLayout.Percent0To31, StringTable.GetString2114(), 210);
            }
            // This is the one entry that also overrides the usage: command 24, report id 6 and 31
            // bytes. Its Raw layout goes to TryParse's default branch.
            add(4704, StringTable.LookupString3495(), ReportLayout.Raw, StringTable.GetString2116(), 24, 6, 31, 4282581506u);
            // Wrapped read-only so callers cannot alter the shared catalog.
            return list.AsReadOnly();
        }

        /// <summary>
        /// Returns false, with state left at its default, whenever the reply fails a check.
        /// Otherwise state holds the decoded reading, with levels from 0 to 100 and -1 for an
        /// absent part.
        /// </summary>
        internal static bool TryParse(ReportSpec profile, ReadOnlySpan<byte> report, out BatteryStatus state)
        {
            state = default(BatteryStatus);
            byte[] padded = null;
            // A report-id-0 reply exactly one byte short of Length is treated as lacking its id
            // byte. It is copied to offset 1 of a zeroed buffer, so a 64-byte reply for a 65-byte
            // spec becomes 65 bytes with report[0] = 0.
            if (profile.ReportId == 0 && report.Length == profile.Length - 1)
            {
                padded = new byte[profile.Length];
                report.CopyTo(padded.AsSpan(1));
                report = padded;
            }
            // Every layout relies on this check. The length must equal the spec's, and bytes 0 and
            // 1 must match the report id and command that BuildReport writes.
            if (report.Length != profile.Length || report[0] != profile.ReportId || report[1] != profile.Command)
            {
                return false;
            }
            int percent;
            bool isCharging;
            switch (profile.Layout)
            {
                case ReportLayout.KP:
                case ReportLayout.BatteryDock:
                case ReportLayout.Percent0To255:
                    {
                        // KP is zero, so only KP reads the level at byte 4 and the flag at byte 5.
                        // The other two layouts read bytes 3 and 4.
                        int offset = ((profile.Layout != 0) ? 3 : 4);
                        // Byte 2 must be 3 and the flag byte at most 3. Only flag value 1 counts
                        // as charging.
                        if (report[2] != 3 || report[offset + 1] > 3)
                        {
                            return false;
                        }
                        percent = report[offset];
                        isCharging = report[offset + 1] == 1;
                        // A zero level is rejected for BatteryDock only, not for the other two
                        // layouts.
                        if (profile.Layout == ReportLayout.BatteryDock && percent == 0)
                        {
                            return false;
                        }
                        // Percent0To255 accepts only steps 0 to 4 and scales them by 25, so 3
                        // becomes 75.
                        if (profile.Layout == ReportLayout.Percent0To255)
                        {
                            if (percent > 4)
                            {
                                return false;
                            }
                            percent *= 25;
                        }
                        break;
                    }
                case ReportLayout.Extended:
                case ReportLayout.Detailed:
                    {
                        // Byte 14 must be 8 and byte 15 one of 1, 2, 4 or 8. The level is byte 6,
                        // and only a byte-15 value of 2 counts as charging.
                        if (report[14] != 8)
                        {
                            return false;
                        }
                        switch (report[15])
                        {
                            default:
                                return false;
                            case 1:
                            case 2:
                            case 4:
                            case 8:
                                break;
                        }
                        percent = report[6];
                        isCharging = report[15] == 2;
                        // Detailed levels are eighths. Values above 8 are rejected, and integer
                        // division turns 5 into 500 / 8 = 62.
                        if (profile.Layout == ReportLayout.Detailed)
                        {
                            if (percent > 8)
                            {
                                return false;
                            }
                            percent = percent * 100 / 8;
                        }
                        break;
                    }
                case ReportLayout.Percent0To31:
                    {
                        // Level decoding is delegated. An ArgumentOutOfRangeException from it
                        // marks the reply unusable instead of escaping.
                        try
                        {
                            percent = HeadsetProtocol.DecodeLevelByte(report[2]);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            return false;
                        }
                        isCharging = HeadsetProtocol.IsValidStatusFlag(report[2]);
                        break;
                    }
                case ReportLayout.OpusDual:
                    {
                        // A status byte of 255 rejects the reply. Otherwise byte 3 is the level
                        // and status 1 means charging.
                        if (report[2] == byte.MaxValue)
                        {
                            return false;
                        }
                        percent = report[3];
                        isCharging = report[2] == 1;
                        break;
                    }
                case ReportLayout.Naga:
                    {
                        // The level is byte 3 and there is no charging information. The shared
                        // check below still caps the level at 100.
                        percent = report[3];
                        isCharging = false;
                        break;
                    }
                case ReportLayout.NagaV2:
                    {
                        // Bytes 3/4 and 5/6 hold status and level for the primary and secondary
                        // parts, and 255 in either byte of a pair makes that part -1. For bytes 3
                        // to 6 equal to 1, 80, 255, 0, the result is primary 80 charging and
                        // secondary -1.
                        int primary = (report[3] == byte.MaxValue || report[4] == byte.MaxValue) ? (-1) : report[4];
                        int secondary = (report[5] == byte.MaxValue || report[6] == byte.MaxValue) ? (-1) : report[6];
                        // The reply is rejected when a status is not 0, 1 or 255, when a level
                        // exceeds 100, or when both parts are absent.
                        if ((report[3] > 1 && report[3] != byte.MaxValue) || (report[5] > 1 && report[5] != byte.MaxValue) || primary > 100 || secondary > 100 || (primary < 0 && secondary < 0))
                        {
                            return false;
                        }
                        // Percent carries the primary level, which is -1 when only the secondary
                        // reported. This early return skips the final cap, which was already
                        // applied above.
                        state = new BatteryStatus(primary, report[3] == 1, -1, -1, -1, secondary, report[5] == 1);
                        return true;
                    }
                case ReportLayout.Dual:
                    {
                        // A side counts only when its status byte (4 or 5) is 3, and its level is
                        // then byte 6 or 7.
                        int left = (report[4] != 3) ? (-1) : report[6];
                        int right = (report[5] != 3) ? (-1) : report[7];
                        if (left > 100 || right > 100 || (left < 0 && right < 0))
                        {
                            return false;
                        }
                        // The overall level is the lower present side: left 80 and right 60 give
                        // 60. With only one side present, Percent takes that side's value.
                        percent = (left < 0) ? right : ((right < 0) ? left : Math.Min(left, right));
                        state = new BatteryStatus(percent, Charging: false, left, right);
                        return true;
                    }
                case ReportLayout.BladeLaptop:
                    {
                        // Bytes 2 to 4 must be at most 100 and bytes 5 to 7 at most 2. Byte 4
                        // becomes both Percent and Case, and byte 7 equal to 1 sets Charging.
                        // Bytes 2, 3, 5 and 6 are only range-checked.
                        if (report[2] > 100 || report[3] > 100 || report[4] > 100 || report[5] > 2 || report[6] > 2 || report[7] > 2)
                        {
                            return false;
                        }
                        state = new BatteryStatus(report[4], report[7] == 1, -1, -1, report[4]);
                        return true;
                    }
                default:
                    {
                        // Raw, and any layout without its own branch, reads the level from byte 2
                        // with no charging flag.
                        percent = report[2];
                        isCharging = false;
                        break;
                    }
            }
            // Shared cap for the layouts that break out of the switch. Branches that return early
            // apply their own range checks.
            if (percent > 100)
            {
                return false;
            }
            state = new BatteryStatus(percent, isCharging);
            return true;
        }

        /// <summary>
        /// Built once during type initialization.
        /// </summary>
        internal static readonly IReadOnlyList<ReportSpec> Accessories = BuildProfiles();
    }
}
