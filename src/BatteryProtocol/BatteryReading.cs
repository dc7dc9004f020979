/*
 * Immutable value for one battery reading: an overall percentage and charging flag, plus optional
 * left, right and case levels where -1 means not reported. TryParseReport fills only the first two
 * for single-battery replies and all five for multi-battery ones, and HasMultiBatteryDetail tells
 * the two apart. Equality, hashing, ToString and Deconstruct all use the same five stored values.
 */
using System;
using System.Collections.Generic;

namespace BatteryProtocol
{
    readonly struct BatteryReading : IEquatable<BatteryReading>
    {
        private readonly int _Percent;
        private readonly bool _IsCharging;
        private readonly int _LeftBattery;
        private readonly int _RightBattery;
        private readonly int _CaseBattery;

        /// <summary>
        /// The three per-unit levels default to -1, so new BatteryReading(80, true) has
        /// HasMultiBatteryDetail false, while (60, false, 60, 55, 90) has it true.
        /// </summary>
        public BatteryReading(int Percent, bool IsCharging, int LeftBattery = -1, int RightBattery = -1, int CaseBattery = -1)
        {
            _Percent = Percent;
            _IsCharging = IsCharging;
            _LeftBattery = LeftBattery;
            _RightBattery = RightBattery;
            _CaseBattery = CaseBattery;
        }

        /// <summary>
        /// Init accessors let an object initializer or a with-expression replace single values on a
        /// copy after construction.
        /// </summary>
        public int Percent { get => _Percent; init => _Percent = value; }
        public bool IsCharging { get => _IsCharging; init => _IsCharging = value; }
        public int LeftBattery { get => _LeftBattery; init => _LeftBattery = value; }
        public int RightBattery { get => _RightBattery; init => _RightBattery = value; }
        public int CaseBattery { get => _CaseBattery; init => _CaseBattery = value; }
        public bool HasMultiBatteryDetail => LeftBattery >= 0 || RightBattery >= 0 || CaseBattery >= 0;

        /// <summary>
        /// Produces a fixed type label followed by text such as { Percent = 75, IsCharging = False,
        /// LeftBattery = -1, ... }. PrintMembers always returns true, so a space always comes
        /// before the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append("InzoneMouseBatteryLevel");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("Percent = ");
            builder.Append(Percent.ToString());
            builder.Append(", IsCharging = ");
            builder.Append(IsCharging.ToString());
            builder.Append(", LeftBattery = ");
            builder.Append(LeftBattery.ToString());
            builder.Append(", RightBattery = ");
            builder.Append(RightBattery.ToString());
            builder.Append(", CaseBattery = ");
            builder.Append(CaseBattery.ToString());
            builder.Append(", HasMultiBatteryDetail = ");
            builder.Append(HasMultiBatteryDetail.ToString());
            return true;
        }

        public static bool operator !=(BatteryReading left, BatteryReading right) => !(left == right);

        public static bool operator ==(BatteryReading left, BatteryReading right) => left.Equals(right);

        /// <summary>
        /// Combines the same five values that Equals compares by repeated multiply-and-add, so
        /// equal readings hash equally. Any new field must be added to both methods.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((EqualityComparer<int>.Default.GetHashCode(Percent) * -1521134295) + EqualityComparer<bool>.Default.GetHashCode(IsCharging)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(_LeftBattery)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_RightBattery)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_CaseBattery);
        }

        public override bool Equals(object obj) => obj is BatteryReading level && Equals(level);

        public bool Equals(BatteryReading other)
        {
            return EqualityComparer<int>.Default.Equals(Percent, other.Percent) && EqualityComparer<bool>.Default.Equals(IsCharging, other.IsCharging) && EqualityComparer<int>.Default.Equals(_LeftBattery, other._LeftBattery) && EqualityComparer<int>.Default.Equals(_RightBattery, other._RightBattery) && EqualityComparer<int>.Default.Equals(_CaseBattery, other._CaseBattery);
        }

        /// <summary>
        /// Allows positional deconstruction in field order, for example var (p, c, l, r, cs) =
        /// reading.
        /// </summary>
        public void Deconstruct(out int Percent, out bool IsCharging, out int LeftBattery, out int RightBattery, out int CaseBattery)
        {
            Percent = this.Percent;
            IsCharging = this.IsCharging;
            LeftBattery = this.LeftBattery;
            RightBattery = this.RightBattery;
            CaseBattery = this.CaseBattery;
        }
    }
}
