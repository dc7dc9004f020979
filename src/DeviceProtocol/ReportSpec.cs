/*
 * Describes one catalog accessory and the frame used to exchange reports with it. ReportSpec is an
 * immutable class with value equality over its type and all eight fields, and Clone copies it
 * through a private constructor. BuildReport produces a buffer whose first two bytes are the ones
 * AccessoryCatalog.TryParse requires in a reply. ModelKey, RouteKey and KeyFor derive keys from
 * IdentityPid rather than Pid, so paired product ids share keys. ReportLayout selects the decoding
 * branch TryParse takes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Localization;

namespace DeviceProtocol
{
    internal sealed class ReportSpec : IEquatable<ReportSpec>
    {
        private readonly int pid;
        private readonly string name;
        private readonly string kind;
        private readonly ReportLayout layout;
        private readonly uint usage;
        private readonly byte reportId;
        private readonly int length;
        private readonly byte command;
        /// <summary>
        /// The defaults match the local add in AccessoryCatalog.BuildProfiles: report id 0, 65
        /// bytes and command 176.
        /// </summary>
        public ReportSpec(int Pid, string Name, string Kind, ReportLayout Layout, uint Usage = 4290772993u, byte ReportId = 0, int Length = 65, byte Command = 176)
        {
            pid = Pid;
            name = Name;
            kind = Kind;
            layout = Layout;
            usage = Usage;
            reportId = ReportId;
            length = Length;
            command = Command;
        }
        /// <summary>
        /// Always typeof(ReportSpec) because the class is sealed. It still takes part in Equals and
        /// GetHashCode.
        /// </summary>
        private Type EqualityContract
        {
            get
            {
                return typeof(ReportSpec);
            }
        }
        public int Pid
        {
            get
            {
                return pid;
            }
            init
            {
                pid = value;
            }
        }
        public string Name
        {
            get
            {
                return name;
            }
            init
            {
                name = value;
            }
        }
        public string Kind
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
        public ReportLayout Layout
        {
            get
            {
                return layout;
            }
            init
            {
                layout = value;
            }
        }
        public uint Usage
        {
            get
            {
                return usage;
            }
            init
            {
                usage = value;
            }
        }
        public byte ReportId
        {
            get
            {
                return reportId;
            }
            init
            {
                reportId = value;
            }
        }
        public int Length
        {
            get
            {
                return length;
            }
            init
            {
                length = value;
            }
        }
        public byte Command
        {
            get
            {
                return command;
            }
            init
            {
                command = value;
            }
        }
        /// <summary>
        /// Returns a zero-filled buffer of Length bytes with the report id at index 0 and the
        /// command at index 1.
        /// </summary>
        internal byte[] BuildReport()
        {
            byte[] report = new byte[Length];
            report[0] = ReportId;
            report[1] = Command;
            return report;
        }
        /// <summary>
        /// Folds 5193 into 5190 and 5195 into 5182, which are pairs the catalog registers under the
        /// same name. Every other pid maps to itself, and equality still uses the raw Pid.
        /// </summary>
        internal int IdentityPid
        {
            get
            {
                if (Pid == 5193)
                {
                    return 5190;
                }
                if (Pid == 5195)
                {
                    return 5182;
                }
                return Pid;
            }
        }
        /// <summary>
        /// ModelKey and RouteKey put different prefixes and format strings on the same IdentityPid,
        /// so each pid pair yields one key of each kind.
        /// </summary>
        internal string ModelKey
        {
            get
            {
                return StringTable.LookupString3441() + IdentityPid.ToString(StringTable.GetString2179());
            }
        }
        internal string RouteKey
        {
            get
            {
                return StringTable.LookupString3442() + IdentityPid.ToString(StringTable.StringAt824());
            }
        }
        /// <summary>
        /// Joins the given address text and IdentityPid with a separator from StringTable. The
        /// address text is used exactly as passed.
        /// </summary>
        internal string KeyFor(string addressHex)
        {
            return addressHex + StringTable.GetString2212() + IdentityPid.ToString(StringTable.StringAt824());
        }
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(StringTable.LookupString3443());
            stringBuilder.Append(StringTable.CachedString1776());
            if (PrintMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Appends all eight properties after label strings. EnsureSufficientExecutionStack throws
        /// InsufficientExecutionStackException instead of overflowing when the stack is nearly
        /// exhausted.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(StringTable.LookupString3444());
            builder.Append(Pid.ToString());
            builder.Append(StringTable.GetString2244());
            builder.Append((object?)Name);
            builder.Append(StringTable.LookupString3445());
            builder.Append((object?)Kind);
            builder.Append(StringTable.LookupString3446());
            builder.Append(Layout.ToString());
            builder.Append(StringTable.LookupString3447());
            builder.Append(Usage.ToString());
            builder.Append(StringTable.LookupString3448());
            builder.Append(ReportId.ToString());
            builder.Append(StringTable.LookupString3449());
            builder.Append(Length.ToString());
            builder.Append(StringTable.LookupString3450());
            builder.Append(Command.ToString());
            return true;
        }
        public static bool operator !=(ReportSpec? left, ReportSpec? right)
        {
            return !(left == right);
        }
        /// <summary>
        /// True for the same reference, including two nulls. A null left with a non-null right
        /// gives false; otherwise Equals decides.
        /// </summary>
        public static bool operator ==(ReportSpec? left, ReportSpec? right)
        {
            return (object?)left == right || ((object?)left != null && left.Equals(right));
        }
        public override int GetHashCode()
        {
            // Hashes the type first, then the fields in the order Equals compares them.
            return (((((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(pid)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(kind)) * -1521134295 + EqualityComparer<ReportLayout>.Default.GetHashCode(layout)) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(usage)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(reportId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(length)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(command);
        }
        public override bool Equals(object? obj)
        {
            return Equals(obj as ReportSpec);
        }
        /// <summary>
        /// The same reference returns true at once. Otherwise other must be non-null and every
        /// field must match, with strings compared by ordinal value through the default comparer.
        /// </summary>
        public bool Equals(ReportSpec? other)
        {
            if ((object)this != other)
            {
                return (object?)other != null && EqualityContract == other.EqualityContract && EqualityComparer<int>.Default.Equals(pid, other.pid) && EqualityComparer<string>.Default.Equals(name, other.name) && EqualityComparer<string>.Default.Equals(kind, other.kind) && EqualityComparer<ReportLayout>.Default.Equals(layout, other.layout) && EqualityComparer<uint>.Default.Equals(usage, other.usage) && EqualityComparer<byte>.Default.Equals(reportId, other.reportId) && EqualityComparer<int>.Default.Equals(length, other.length) && EqualityComparer<byte>.Default.Equals(command, other.command);
            }
            return true;
        }
        /// <summary>
        /// Creates a new instance with the same field values; the two string fields share their
        /// references with the original.
        /// </summary>
        public ReportSpec Clone()
        {
            return new ReportSpec(this);
        }
        private ReportSpec(ReportSpec original)
        {
            pid = original.pid;
            name = original.name;
            kind = original.kind;
            layout = original.layout;
            usage = original.usage;
            reportId = original.reportId;
            length = original.length;
            command = original.command;
        }
        /// <summary>
        /// Copies all eight properties out in constructor order.
        /// </summary>
        public void Unpack(out int Pid, out string Name, out string Kind, out ReportLayout Layout, out uint Usage, out byte ReportId, out int Length, out byte Command)
        {
            Pid = this.Pid;
            Name = this.Name;
            Kind = this.Kind;
            Layout = this.Layout;
            Usage = this.Usage;
            ReportId = this.ReportId;
            Length = this.Length;
            Command = this.Command;
        }
    }
}

namespace DeviceProtocol
{
    /// <summary>
    /// How AccessoryCatalog.TryParse decodes a device's battery reply. KP is zero: TryParse reads
    /// its level one byte later than the other layouts of its branch.
    /// </summary>
    internal enum ReportLayout
    {
        KP = 0,
        BatteryDock = 1,
        Percent0To255 = 2,
        Percent0To31 = 3,
        Extended = 4,
        Detailed = 5,
        Dual = 6,
        OpusDual = 7,
        BladeLaptop = 8,
        Naga = 9,
        NagaV2 = 10,
        Raw = 11,
    }
}
