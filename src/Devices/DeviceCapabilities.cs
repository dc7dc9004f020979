/*
 * Holds a snapshot of a device's report capabilities as an immutable value: whether reports carry
 * an ID, the maximum input and output lengths, the lists of input and output report lengths, and
 * the usage pages. The constructor and init-only properties set the six values. Equals,
 * GetHashCode and the operators compare them field by field together with the exact runtime type.
 * Clone and Deconstruct copy the values out, and HidProtocol.TryCreateLayout reads them to choose
 * a report layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Devices
{
    internal sealed class DeviceCapabilities : IEquatable<DeviceCapabilities?>
    {
        public DeviceCapabilities(bool ReportsUseId, int MaximumInputLength, int MaximumOutputLength, IReadOnlyList<int> InputReportLengths, IReadOnlyList<int> OutputReportLengths, IReadOnlyList<int> UsagePages)
        {
            this.ReportsUseId = ReportsUseId;
            this.MaximumInputLength = MaximumInputLength;
            this.MaximumOutputLength = MaximumOutputLength;
            this.InputReportLengths = InputReportLengths;
            this.OutputReportLengths = OutputReportLengths;
            this.UsagePages = UsagePages;
        }

        /// <summary>
        /// Compared and hashed along with the fields, but because the class is sealed it is the
        /// same for every instance, so it never makes two instances unequal on its own.
        /// </summary>
        private Type EqualityContract => typeof(DeviceCapabilities);

        public bool ReportsUseId { get; init; }

        public int MaximumInputLength { get; init; }

        public int MaximumOutputLength { get; init; }

        public IReadOnlyList<int> InputReportLengths { get; init; }

        public IReadOnlyList<int> OutputReportLengths { get; init; }

        public IReadOnlyList<int> UsagePages { get; init; }

        public override string ToString()
        {
            // Produces text like "DeviceCapabilities { ReportsUseId = False, MaximumInputLength =
            // 65, ... }". PrintMembers always returns true, so a space always comes before the
            // closing brace.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(DeviceCapabilities));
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
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted,
            // before any text is appended.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append($"{nameof(ReportsUseId)} = ");
            builder.Append(ReportsUseId.ToString());

            builder.Append($", {nameof(MaximumInputLength)} = ");
            builder.Append(MaximumInputLength.ToString());

            builder.Append($", {nameof(MaximumOutputLength)} = ");
            builder.Append(MaximumOutputLength.ToString());

            // The lists go through StringBuilder.Append(object), which writes each list's own
            // ToString rather than its elements.
            builder.Append($", {nameof(InputReportLengths)} = ");
            builder.Append(InputReportLengths);

            builder.Append($", {nameof(OutputReportLengths)} = ");
            builder.Append(OutputReportLengths);

            builder.Append($", {nameof(UsagePages)} = ");
            builder.Append(UsagePages);

            return true;
        }

        public static bool operator !=(DeviceCapabilities? left, DeviceCapabilities? right)
        {
            return !(left == right);
        }

        public static bool operator ==(DeviceCapabilities? left, DeviceCapabilities? right)
        {
            // Equal references, including two nulls, are equal. A null left side with a non-null
            // right side is unequal, and in every other case the instance Equals decides.
            return ReferenceEquals(left, right)
                   || left is not null
                   && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds the type and the six values into one hash by repeatedly multiplying by a fixed
            // constant and adding the next field's hash. The lists contribute their own
            // GetHashCode, which matches how Equals compares them.
            return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ReportsUseId)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(MaximumInputLength)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(MaximumOutputLength)) * -1521134295 + EqualityComparer<IReadOnlyList<int>>.Default.GetHashCode(InputReportLengths)) * -1521134295 + EqualityComparer<IReadOnlyList<int>>.Default.GetHashCode(OutputReportLengths)) * -1521134295 + EqualityComparer<IReadOnlyList<int>>.Default.GetHashCode(UsagePages);
        }

        public override bool Equals(object? obj)
        {
            // Any object that is not a DeviceCapabilities, including null, becomes null here and
            // so compares unequal.
            return Equals(obj as DeviceCapabilities);
        }

        public bool Equals(DeviceCapabilities? other)
        {
            // The three lists are compared with their own Equals, not element by element. Two
            // instances holding separate lists with the same contents are therefore equal only if
            // that list type's Equals says so.
            return ReferenceEquals(this, other)
                   || other is not null && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(ReportsUseId, other.ReportsUseId) && EqualityComparer<int>.Default.Equals(MaximumInputLength, other.MaximumInputLength) && EqualityComparer<int>.Default.Equals(MaximumOutputLength, other.MaximumOutputLength) && EqualityComparer<IReadOnlyList<int>>.Default.Equals(InputReportLengths, other.InputReportLengths) && EqualityComparer<IReadOnlyList<int>>.Default.Equals(OutputReportLengths, other.OutputReportLengths) && EqualityComparer<IReadOnlyList<int>>.Default.Equals(UsagePages, other.UsagePages);
        }

        /// <summary>
        /// The new instance shares the same list objects with the original, because only the
        /// references are copied.
        /// </summary>
        public DeviceCapabilities Clone()
        {
            return new DeviceCapabilities(this);
        }

        private DeviceCapabilities(DeviceCapabilities original)
        {
            this.ReportsUseId = original.ReportsUseId;
            this.MaximumInputLength = original.MaximumInputLength;
            this.MaximumOutputLength = original.MaximumOutputLength;
            this.InputReportLengths = original.InputReportLengths;
            this.OutputReportLengths = original.OutputReportLengths;
            this.UsagePages = original.UsagePages;
        }

        /// <summary>
        /// Supports positional deconstruction such as var (usesId, maxIn, maxOut, inLengths,
        /// outLengths, pages) = capabilities, in constructor order.
        /// </summary>
        public void Deconstruct(out bool ReportsUseId, out int MaximumInputLength, out int MaximumOutputLength, out IReadOnlyList<int> InputReportLengths, out IReadOnlyList<int> OutputReportLengths, out IReadOnlyList<int> UsagePages)
        {
            ReportsUseId = this.ReportsUseId;
            MaximumInputLength = this.MaximumInputLength;
            MaximumOutputLength = this.MaximumOutputLength;
            InputReportLengths = this.InputReportLengths;
            OutputReportLengths = this.OutputReportLengths;
            UsagePages = this.UsagePages;
        }
    }
}
