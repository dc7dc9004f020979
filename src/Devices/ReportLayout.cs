/*
 * Describes a device's HID report size by its data length alone. The full report length and the
 * expected response command byte are both derived from that length. Equality and hashing look only
 * at DataLength, because everything else follows from it.
 */
using System;

namespace Devices
{
    internal readonly struct ReportLayout : IEquatable<ReportLayout>
    {
        public ReportLayout(int DataLength)
        {
            this.DataLength = DataLength;
        }

        public int DataLength { get; init; }

        /// <summary>
        /// Adds one byte for the leading report ID: 33 for a 32-byte layout and 65 for a 64-byte
        /// one.
        /// </summary>
        public int ApiReportLength => DataLength + 1;

        /// <summary>
        /// Only 32 and 64 are supported. Any other length, including the 0 of a default layout,
        /// throws ArgumentOutOfRangeException when this is read.
        /// </summary>
        public byte ResponseCommand => DataLength switch
        {
            32 => 24,
            64 => 48,
            _ => throw new ArgumentOutOfRangeException(nameof(DataLength)),
        };

        public override string ToString()
        {
            // Reads ResponseCommand, so printing a layout with an unsupported length throws as
            // well.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(ReportLayout));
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
            builder.Append($"{nameof(DataLength)} = ");
            builder.Append(DataLength.ToString());

            builder.Append($", {nameof(ApiReportLength)} = ");
            builder.Append(ApiReportLength.ToString());

            builder.Append($", {nameof(ResponseCommand)} = ");
            builder.Append(ResponseCommand.ToString());

            return true;
        }

        public static bool operator !=(ReportLayout left, ReportLayout right)
        {
            return !(left == right);
        }

        public static bool operator ==(ReportLayout left, ReportLayout right)
        {
            return left.Equals(right);
        }

        public override int GetHashCode()
        {
            return System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(DataLength);
        }

        public override bool Equals(object obj)
        {
            return obj is ReportLayout other
                   && Equals(other);
        }

        public bool Equals(ReportLayout other)
        {
            // Two layouts with the same DataLength are equal, since the other properties are
            // computed from it.
            return System.Collections.Generic.EqualityComparer<int>.Default.Equals(DataLength, other.DataLength);
        }

        /// <summary>
        /// Copies DataLength out, as a one-value counterpart to a deconstructor.
        /// </summary>
        public void CopyDataLength(out int DataLength)
        {
            DataLength = this.DataLength;
        }
    }
}
