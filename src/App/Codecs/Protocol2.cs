/*
 * Holds lookup tables for two device families, keyed by vendor and product id, builds the
 * fixed-size command and battery-query buffers sent to them, and parses their replies into the
 * DeviceStatus and BatteryReading value types. TimedTransport uses BuildCommand and TryParseStatus
 * for the status and id exchange, and BuildPacket and TryParseReading for battery queries. The
 * static tables are read-only and shared by every caller; KnownNames gates both device detection
 * and reading acceptance. TryParseStatus and TryParseReading return false with a default value,
 * rather than throwing, on short or malformed input.
 */
using System;
using Localization;
using System.Linq;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace App.Codecs {
    internal static class Protocol2 {
        /// <summary>
        /// Rebuilt on every access: names from KnownDevices followed by KnownNames values, with
        /// duplicates removed, so a name used by several ids appears once, at its first position.
        /// </summary>
        internal static string[] SupportedNames => KnownDevices.Values.Select(r => r.Name).Concat(KnownNames.Values).Distinct().ToArray();
        /// <summary>
        /// Maps a device id to its DeviceInfo, whose Id repeats the key. Several keys share one
        /// name entry, and 2658 is the only entry with Keyboard false.
        /// </summary>
        internal static readonly IReadOnlyDictionary<uint, DeviceInfo> KnownDevices = new Dictionary<uint, DeviceInfo>(){{2658, new(2658, StringTable.Bbl(), false)}, {2534, new(2534, StringTable.BbM(), true)}, {3201, new(3201, StringTable.Bbm(), true)}, {3370, new(3370, StringTable.Bbm(), true)}, {3224, new(3224, StringTable.BbN(), true)}, {3314, new(3314, StringTable.Bbn(), true)}, {3592, new(3592, StringTable.BbO(), true)}, {3597, new(3597, StringTable.BbO(), true)}, {2809, new(2809, StringTable.BbO(), true)}, {2248, new(2248, StringTable.Bbo(), true)}, {2751, new(2751, StringTable.Bbo(), true)}, {2221, new(2221, StringTable.BbP(), true)}, {3102, new(3102, StringTable.BbP(), true)}, {2083, new(2083, StringTable.Bbp(), true)}, {3077, new(3077, StringTable.Bbp(), true)}, {1781, new(1781, StringTable.BbQ(), true)}, {3327, new(3327, StringTable.BbQ(), true)}, {1812, new(1812, StringTable.Bbq(), true)}, {3168, new(3168, StringTable.Bbq(), true)}, {2233, new(2233, StringTable.BbR(), true)}};
        /// <summary>
        /// Product ids accepted under vendor id 6700. IsModernDevice and TryParseReading both
        /// reject products missing here, so a new product must be added to this table before either
        /// accepts it.
        /// </summary>
        internal static readonly IReadOnlyDictionary<ushort, string> KnownNames = new Dictionary<ushort, string>(){{41248, StringTable.Bbr()}, {41253, StringTable.BbS()}, {40997, StringTable.Bbs()}, {41254, StringTable.BbT()}, {41257, StringTable.Bbt()}};
        /// <summary>
        /// Immutable id, name and keyboard flag, with value equality over all three fields.
        /// </summary>
        internal sealed class DeviceInfo : IEquatable<DeviceInfo> {
            private readonly uint id;
            private readonly string name;
            private readonly bool keyboard;
            public DeviceInfo(uint Id, string Name, bool Keyboard) {
                this.id = Id;
                this.name = Name;
                this.keyboard = Keyboard;
            }
            /// <summary>
            /// Compared in Equals and hashed in GetHashCode; the class is sealed, so this is always
            /// typeof(DeviceInfo).
            /// </summary>
            private Type EqualityContract => typeof(DeviceInfo);
            public uint Id {
                get => this.id;
                init => this.id = value;
            }
            public string Name {
                get => this.name;
                init => this.name = value;
            }
            public bool Keyboard {
                get => this.keyboard;
                init => this.keyboard = value;
            }
            /// <summary>
            /// Writes a StringTable prefix, the member list from PrintMembers and a closing brace;
            /// PrintMembers always returns true, so a space always precedes the brace.
            /// </summary>
            public override string ToString() {
                var sb = new System.Text.StringBuilder();
                sb.Append(StringTable.bnQ());
                sb.Append(StringTable.RE());
                if (this.PrintMembers(sb)) {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder) {
                // Throws InsufficientExecutionStackException when too little stack remains,
                // instead of overflowing while formatting.
                System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
                builder.Append(StringTable.aaZ());
                builder.Append(this.Id.ToString());
                builder.Append(StringTable.vE());
                builder.Append(this.Name);
                builder.Append(StringTable.Bcv());
                builder.Append(this.Keyboard.ToString());
                return true;
            }
            public static bool operator !=(DeviceInfo? left, DeviceInfo? right) => !(left == right);
            /// <summary>
            /// Two nulls are equal through ReferenceEquals; a null left operand with a non-null
            /// right is unequal without calling Equals.
            /// </summary>
            public static bool operator ==(DeviceInfo? left, DeviceInfo? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
            /// <summary>
            /// Multiplies the running hash by -1521134295 and adds the next field's hash, starting
            /// from the contract type; overflow wraps in the default unchecked context.
            /// </summary>
            public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(this.EqualityContract) * -1521134295 + EqualityComparer<uint>.Default.GetHashCode(this.id)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.name)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.keyboard));
            /// <summary>
            /// Any argument that is not a DeviceInfo becomes null through the as cast and compares
            /// unequal.
            /// </summary>
            public override bool Equals(object obj) => this.Equals(obj as DeviceInfo);
            public bool Equals(DeviceInfo other) => ReferenceEquals(this, other) || other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<uint>.Default.Equals(this.id, other.id) && EqualityComparer<string>.Default.Equals(this.name, other.name) && EqualityComparer<bool>.Default.Equals(this.keyboard, other.keyboard);
            public DeviceInfo Clone() => new DeviceInfo(this);
            private DeviceInfo(DeviceInfo original) {
                this.id = original.id;
                this.name = original.name;
                this.keyboard = original.keyboard;
            }
            public void Deconstruct(out uint Id, out string Name, out bool Keyboard) {
                Id = this.Id;
                Name = this.Name;
                Keyboard = this.Keyboard;
            }
        }
        /// <summary>
        /// Decoded status reply: a role byte, per-side offline and battery bytes, and three flags,
        /// built by TryParseStatus.
        /// </summary>
        internal readonly struct DeviceStatus : IEquatable<DeviceStatus> {
            private readonly byte roles;
            private readonly byte keyboardOffline;
            private readonly byte mouseOffline;
            private readonly byte keyboardBattery;
            private readonly byte mouseBattery;
            private readonly bool canRead;
            private readonly bool canSend;
            private readonly bool boot;
            public DeviceStatus(byte Roles, byte KeyboardOffline, byte MouseOffline, byte KeyboardBattery, byte MouseBattery, bool CanRead, bool CanSend, bool Boot) {
                this.roles = Roles;
                this.keyboardOffline = KeyboardOffline;
                this.mouseOffline = MouseOffline;
                this.keyboardBattery = KeyboardBattery;
                this.mouseBattery = MouseBattery;
                this.canRead = CanRead;
                this.canSend = CanSend;
                this.boot = Boot;
            }
            public byte Roles {
                get => this.roles;
                init => this.roles = value;
            }
            public byte KeyboardOffline {
                get => this.keyboardOffline;
                init => this.keyboardOffline = value;
            }
            public byte MouseOffline {
                get => this.mouseOffline;
                init => this.mouseOffline = value;
            }
            public byte KeyboardBattery {
                get => this.keyboardBattery;
                init => this.keyboardBattery = value;
            }
            public byte MouseBattery {
                get => this.mouseBattery;
                init => this.mouseBattery = value;
            }
            public bool CanRead {
                get => this.canRead;
                init => this.canRead = value;
            }
            public bool CanSend {
                get => this.canSend;
                init => this.canSend = value;
            }
            public bool Boot {
                get => this.boot;
                init => this.boot = value;
            }
            /// <summary>
            /// Roles 3 serves both sides, 1 only the keyboard and 2 only the mouse; Roles 2 with
            /// Keyboard true gives false. A default value has Roles 0 and fits neither side.
            /// </summary>
            internal bool IsRoleFor(bool Keyboard) => Roles switch {
                3 => true,
                _ => Roles == (Keyboard ? 1 : 2),
            };
            /// <summary>
            /// Usable only when the role matches, Boot is clear and the offline byte for the
            /// requested side is zero; the other side's offline byte is ignored.
            /// </summary>
            internal bool IsUsable(bool Keyboard) => this.IsRoleFor(Keyboard) && !Boot && (Keyboard ? KeyboardOffline : MouseOffline) == 0;
            /// <summary>
            /// Returns the raw battery byte for one side, widened to int; no range is enforced
            /// here.
            /// </summary>
            internal int BatteryLevel(bool Keyboard) => Keyboard ? KeyboardBattery : MouseBattery;
            public override string ToString() {
                var sb = new System.Text.StringBuilder();
                sb.Append(StringTable.acy());
                sb.Append(StringTable.RE());
                if (this.PrintMembers(sb)) {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder) {
                builder.Append(StringTable.Cdy());
                builder.Append(this.Roles.ToString());
                builder.Append(StringTable.bnr());
                builder.Append(this.KeyboardOffline.ToString());
                builder.Append(StringTable.bnS());
                builder.Append(this.MouseOffline.ToString());
                builder.Append(StringTable.CdZ());
                builder.Append(this.KeyboardBattery.ToString());
                builder.Append(StringTable.bnR());
                builder.Append(this.MouseBattery.ToString());
                builder.Append(StringTable.bns());
                builder.Append(this.CanRead.ToString());
                builder.Append(StringTable.bnT());
                builder.Append(this.CanSend.ToString());
                builder.Append(StringTable.bnt());
                builder.Append(this.Boot.ToString());
                return true;
            }
            public static bool operator !=(DeviceStatus left, DeviceStatus right) => !(left == right);
            public static bool operator ==(DeviceStatus left, DeviceStatus right) => left.Equals(right);
            /// <summary>
            /// Same multiply-and-add hash as DeviceInfo over all eight fields, without a type term.
            /// </summary>
            public override int GetHashCode() => (((((((EqualityComparer<byte>.Default.GetHashCode(this.roles) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.keyboardOffline)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.mouseOffline)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.keyboardBattery)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.mouseBattery)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.canRead)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.canSend)) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.boot));
            public override bool Equals(object obj) => obj is DeviceStatus state && this.Equals(state);
            public bool Equals(DeviceStatus other) => EqualityComparer<byte>.Default.Equals(this.roles, other.roles) && EqualityComparer<byte>.Default.Equals(this.keyboardOffline, other.keyboardOffline) && EqualityComparer<byte>.Default.Equals(this.mouseOffline, other.mouseOffline) && EqualityComparer<byte>.Default.Equals(this.keyboardBattery, other.keyboardBattery) && EqualityComparer<byte>.Default.Equals(this.mouseBattery, other.mouseBattery) && EqualityComparer<bool>.Default.Equals(this.canRead, other.canRead) && EqualityComparer<bool>.Default.Equals(this.canSend, other.canSend) && EqualityComparer<bool>.Default.Equals(this.boot, other.boot);
            public void Deconstruct(out byte Roles, out byte KeyboardOffline, out byte MouseOffline, out byte KeyboardBattery, out byte MouseBattery, out bool CanRead, out bool CanSend, out bool Boot) {
                Roles = this.Roles;
                KeyboardOffline = this.KeyboardOffline;
                MouseOffline = this.MouseOffline;
                KeyboardBattery = this.KeyboardBattery;
                MouseBattery = this.MouseBattery;
                CanRead = this.CanRead;
                CanSend = this.CanSend;
                Boot = this.Boot;
            }
        }
        /// <summary>
        /// One battery report: the reporting product id, the level, and raw mode and charge bytes.
        /// As built by TryParseReading, Battery is 0 to 100.
        /// </summary>
        internal readonly struct BatteryReading : IEquatable<BatteryReading> {
            private readonly ushort pid;
            private readonly int battery;
            private readonly byte mode;
            private readonly byte charge;
            public BatteryReading(ushort Pid, int Battery, byte Mode, byte Charge) {
                this.pid = Pid;
                this.battery = Battery;
                this.mode = Mode;
                this.charge = Charge;
            }
            public ushort Pid {
                get => this.pid;
                init => this.pid = value;
            }
            public int Battery {
                get => this.battery;
                init => this.battery = value;
            }
            public byte Mode {
                get => this.mode;
                init => this.mode = value;
            }
            public byte Charge {
                get => this.charge;
                init => this.charge = value;
            }
            /// <summary>
            /// Mode 1 or 3 counts as online; every other value, including 0 in a default reading,
            /// counts as offline.
            /// </summary>
            internal bool Online => Mode is 1 or 3;
            /// <summary>
            /// Only a charge byte of exactly 1 means charging.
            /// </summary>
            internal bool Charging => this.Charge == 1;
            public override string ToString() {
                var sb = new System.Text.StringBuilder();
                sb.Append(StringTable.Cdz());
                sb.Append(StringTable.RE());
                if (this.PrintMembers(sb)) {
                    sb.Append(' ');
                }
                sb.Append('}');
                return sb.ToString();
            }
            private bool PrintMembers(System.Text.StringBuilder builder) {
                builder.Append(StringTable.aHG());
                builder.Append(this.Pid.ToString());
                builder.Append(StringTable.yI());
                builder.Append(this.Battery.ToString());
                builder.Append(StringTable.ajV());
                builder.Append(this.Mode.ToString());
                builder.Append(StringTable.Cbd());
                builder.Append(this.Charge.ToString());
                return true;
            }
            public static bool operator !=(BatteryReading left, BatteryReading right) => !(left == right);
            public static bool operator ==(BatteryReading left, BatteryReading right) => left.Equals(right);
            public override int GetHashCode() => (((EqualityComparer<ushort>.Default.GetHashCode(this.pid) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(this.battery)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.mode)) * -1521134295 + EqualityComparer<byte>.Default.GetHashCode(this.charge));
            public override bool Equals(object obj) => obj is BatteryReading state && this.Equals(state);
            public bool Equals(BatteryReading other) => EqualityComparer<ushort>.Default.Equals(this.pid, other.pid) && EqualityComparer<int>.Default.Equals(this.battery, other.battery) && EqualityComparer<byte>.Default.Equals(this.mode, other.mode) && EqualityComparer<byte>.Default.Equals(this.charge, other.charge);
            public void Deconstruct(out ushort Pid, out int Battery, out byte Mode, out byte Charge) {
                Pid = this.Pid;
                Battery = this.Battery;
                Mode = this.Mode;
                Charge = this.Charge;
            }
        }
        /// <summary>
        /// Needs vendor id 6700 and either product id 36863 or a KnownNames key; 36863 is also the
        /// TargetPid that TryParseReading treats as matching any known product.
        /// </summary>
        internal static bool IsModernDevice(int vendorId, int productId) => vendorId == 6700 && (productId == 36863 || KnownNames.ContainsKey((ushort)productId));
        /// <summary>
        /// Needs vendor id 12625 and a product id from LegacyDeviceIds; the vendor ids of the two
        /// families differ, so a device matches at most one of them.
        /// </summary>
        internal static bool IsLegacyDevice(int vendorId, int productId) => vendorId == 12625 && LegacyDeviceIds.Contains(productId);
        private static readonly HashSet<int> LegacyDeviceIds = new HashSet<int>(){16401, 16404, 16407, 16417, 16423, 16440, 20486, 20488, 20512, 20518, 20523, 20529, 20535, 20541, 20543, 20544, 20546, 20555, 20558, 20560, 20562, 20570};
        /// <summary>
        /// Expects the 64-byte body ReadResponse returns after removing the report id. Byte 0 is
        /// CanRead, 1 and 2 the keyboard and mouse battery, 3 and 4 the keyboard and mouse offline
        /// bytes, 5 CanSend, 6 Roles and 8 Boot; byte 7 is not read.
        /// </summary>
        internal static bool TryParseStatus(ReadOnlySpan<byte> Response, out DeviceStatus State) {
            State = default;
            // The empty array ReadResponse returns on a bad reply fails the length check. A role
            // byte outside 1 to 3 rejects the whole reply.
            if (Response.Length < 9 || Response[6] is < 1 or > 3) {
                return false;
            }
            State = new DeviceStatus(Response[6], Response[3], Response[4], Response[1], Response[2], Response[0] == 1, Response[5] == 1, Response[8] == 1);
            return true;
        }
        /// <summary>
        /// Every command is a 65-byte buffer whose byte 0 stays zero, which ReadResponse also
        /// requires of replies, and whose byte 1 holds the command. Only 246 and 143 set further
        /// bytes; BuildCommand(246, false) sets byte 2 to 5 and leaves the rest zero.
        /// </summary>
        internal static byte[] BuildCommand(byte Cmd, bool Keyboard = true) {
            var msg = new byte[65];
            msg[1] = Cmd;
            if (Cmd == 246) {
                msg[2] = (byte)(Keyboard ? 10 : 5);
            }
            if (Cmd == 143) {
                msg[8] = 112;
            }
            return msg;
        }
        /// <summary>
        /// Delegates to BatteryReportReader.TryReadDeviceId; FindReceiverId passes it the body that
        /// ReadResponse returns after command 252.
        /// </summary>
        internal static bool TryParseDeviceId(ReadOnlySpan<byte> Frame, out uint DeviceId) => global::BatteryProtocol.BatteryReportReader.TryReadDeviceId(Frame, out DeviceId);
        /// <summary>
        /// Length counts the bytes after the report id and must be 5 to 64, enough for the
        /// five-byte header. BuildPacket(3, 64) returns 65 bytes: 3, then 170, 85, 204, 51, 14,
        /// then zeros.
        /// </summary>
        internal static byte[] BuildPacket(byte Id, int Length) {
            if (Length is < 5 or > 64) {
                // The single string goes to the exception's parameter-name argument.
                throw new ArgumentOutOfRangeException(StringTable.BbL());
            }
            var packet = new byte[Length + 1];
            packet[0] = Id;
            packet[1] = 170;
            packet[2] = 85;
            packet[3] = 204;
            packet[4] = 51;
            packet[5] = 14;
            return packet;
        }
        /// <summary>
        /// Expects a frame with the report id already stripped, so bytes 0 to 4 must be the header
        /// BuildPacket writes. Byte 5 is the level, 6 the mode, 7 the charge, bytes 8 to 9 the
        /// vendor id and 10 to 11 the product id; at least 14 bytes are required.
        /// </summary>
        internal static bool TryParseReading(ReadOnlySpan<byte> Frame, int TargetPid, out BatteryReading Packet) {
            Packet = default;
            if (Frame.Length < 14 || !Frame[..5].SequenceEqual(new byte[]{170, 85, 204, 51, 14})) {
                return false;
            }
            // Both ids are big-endian: bytes 0xA1 then 0x20 give 41248, which is a KnownNames key.
            ushort ReportedVid = BinaryPrimitives.ReadUInt16BigEndian(Frame.Slice(8, 2));
            ushort ReportedPid = BinaryPrimitives.ReadUInt16BigEndian(Frame.Slice(10, 2));
            // Because && binds tighter than ||, TargetPid 36863 accepts any known product while
            // any other TargetPid must equal the reported one. A level above 100 also rejects the
            // frame.
            if (ReportedVid != 6700 || !KnownNames.ContainsKey(ReportedPid) || TargetPid != 36863 && TargetPid != ReportedPid || Frame[5] > 100) {
                return false;
            }
            Packet = new BatteryReading(ReportedPid, Frame[5], Frame[6], Frame[7]);
            return true;
        }
    }
}
