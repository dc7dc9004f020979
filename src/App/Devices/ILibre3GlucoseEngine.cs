/*
 * Holds a device's battery reading as an immutable value with field-by-field equality and a text
 * form, and caches the latest reading for one device id. The cache returns a reading only while it
 * is at most 30 minutes old. Calling SetDeviceId with a different id clears the state kept for the
 * previous one. CheckThreshold keeps a running peak only while a fresh reading has status a, and
 * latches true once that peak nears the table's last entry and the current value has fallen 15
 * below it.
 */
using System;
using System.Collections.Generic;
using Localization;

namespace App.Devices
{
    /// <summary>
    /// Battery level, charging state and voltage reported for a device.
    /// </summary>
    public readonly struct BatteryReading2 : IEquatable<BatteryReading2>
    {
        /// <summary>Battery level as a percentage.</summary>
        public readonly double BatteryPercentage;

        /// <summary>Charging state of the device.</summary>
        public readonly BatteryState Status;

        /// <summary>Battery voltage in millivolts, or -1 if unavailable.</summary>
        public readonly int BatteryMilliVolts;

        /// <summary>
        /// True when the percentage is an approximation.
        /// </summary>
        internal readonly bool IsApproximate;

        /// <summary>
        /// Picks a localized label for the status, using a default label for C and any other value.
        /// Approximate readings get the whole-number percentage placed before the label.
        /// </summary>
        internal string DisplayStatus
        {
            get
            {
                string status;
                switch (Status)
                {
                    case BatteryState.a:
                        status = StringTable.aWY();
                        break;
                    case BatteryState.B:
                        status = StringTable.qd();
                        break;
                    case BatteryState.A:
                        status = StringTable.qc();
                        break;
                    case BatteryState.b:
                        status = StringTable.qE();
                        break;
                    default:
                        status = StringTable.axS();
                        break;
                }
                if (!IsApproximate) { return status; }
                // The cast truncates, so 42.9 is shown as 42.
                return $"{StringTable.axs()}{(int)BatteryPercentage}{StringTable.axT()}{status}";
            }
        }

        /// <summary>
        /// Used by new BatteryReading2(), this sets status C and millivolts -1.
        /// default(BatteryReading2) bypasses it and leaves every field zero.
        /// </summary>
        public BatteryReading2()
        {
            IsApproximate = false;
            BatteryPercentage = 0.0;
            Status = BatteryState.C;
            BatteryMilliVolts = -1;
        }

        public BatteryReading2(double batteryPercentage, BatteryState status, int batteryMVolt, bool isApproximate = false)
        {
            BatteryPercentage = batteryPercentage;
            Status = status;
            BatteryMilliVolts = batteryMVolt;
            IsApproximate = isApproximate;
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(StringTable.axt());
            builder.Append(StringTable.RE());

            // AppendMembers always returns true, so a space always precedes the closing brace.
            if (AppendMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(System.Text.StringBuilder builder)
        {
            builder.Append(StringTable.axU());
            builder.Append(BatteryPercentage.ToString());
            builder.Append(StringTable.axu());
            builder.Append(Status.ToString());
            builder.Append(StringTable.axV());
            builder.Append(BatteryMilliVolts.ToString());
            return true;
        }

        public static bool operator !=(BatteryReading2 left, BatteryReading2 right) => !(left == right);
        public static bool operator ==(BatteryReading2 left, BatteryReading2 right) => left.Equals(right);

        /// <summary>
        /// Mixes all four fields, IsApproximate included, so readings that Equals treats as equal
        /// also hash the same.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = EqualityComparer<double>.Default.GetHashCode(BatteryPercentage);
            hashCode = hashCode * -1521134295 + EqualityComparer<BatteryState>.Default.GetHashCode(Status);
            hashCode = hashCode * -1521134295 + EqualityComparer<int>.Default.GetHashCode(BatteryMilliVolts);
            hashCode = hashCode * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(IsApproximate);
            return hashCode;
        }

        public override bool Equals(object obj) => obj is BatteryReading2 theif && Equals(theif);
        /// <summary>
        /// Comparing the doubles through EqualityComparer treats NaN as equal to NaN, unlike the ==
        /// operator on double.
        /// </summary>
        public bool Equals(BatteryReading2 other) =>
            EqualityComparer<double>.Default.Equals(BatteryPercentage, other.BatteryPercentage) &&
            EqualityComparer<BatteryState>.Default.Equals(Status, other.Status) &&
            EqualityComparer<int>.Default.Equals(BatteryMilliVolts, other.BatteryMilliVolts) &&
            EqualityComparer<bool>.Default.Equals(IsApproximate, other.IsApproximate);
    }

    /// <summary>
    /// Caches the most recent battery reading of a device.
    /// </summary>
    internal sealed class BatteryReadingCache
    {
        private string upr;   // id of the device the cache belongs to
        private BatteryReading2? ups;  // most recent reading
        private DateTimeOffset upt;   // when the reading was cached
        private int upu;     // highest value seen so far
        private bool upv;     // latch: true once the threshold has been reached

        internal BatteryReading2? Recent
        {
            get
            {
                // Before any RecordReading, upt is the default minimum time, so the age check
                // fails and null is returned.
                return DateTimeOffset.UtcNow - upt <= TimeSpan.FromMinutes(30.0)
                    ? ups
                    : null;
            }
        }

        /// <summary>
        /// Resets the cache when the device id changes.
        /// </summary>
        internal void SetDeviceId(string body)
        {
            // A repeated non-null id keeps everything. A new id, or null, clears the reading, the
            // peak and the latch. upt is left unchanged, which has no effect because ups is now
            // null.
            if (body != null && string.Equals(upr, body, StringComparison.Ordinal))
            {
                return;
            }
            upr = body;
            ups = null;
            upu = 0;
            upv = false;
        }

        /// <summary>
        /// Checks whether the highest value seen has reached the last threshold of the table.
        /// </summary>
        internal bool CheckThreshold(int value, (int, int)[] table)
        {
            // Without a fresh reading whose status is a, the peak and latch restart from zero, so
            // tracking carries across calls only while such a reading stays cached.
            BatteryReading2? recent = Recent;
            if (!recent.HasValue || recent.Value.Status != BatteryState.a)
            {
                upu = 0;
                upv = false;
            }

            upu = Math.Max(upu, value);

            // A null table still updates the peak, but the method returns false without touching
            // the latch.
            if (table == null) { return false; }

            // Only the last entry's Item1 is used. Example: with a last Item1 of 100 and values 90
            // then 74, the peak is 90, 90 ≥ 85 and 74 ≤ 75, so the latch sets and stays true until
            // the reset above.
            upv = upv || (upu >= table[table.Length - 1].Item1 - 15 && value <= upu - 15);
            return upv;
        }

        /// <summary>
        /// Records the latest reading.
        /// </summary>
        internal void RecordReading(BatteryReading2 reading)
        {
            ups = reading;
            // This timestamp starts the 30-minute window that Recent checks.
            upt = DateTimeOffset.UtcNow;
        }
    }
}
