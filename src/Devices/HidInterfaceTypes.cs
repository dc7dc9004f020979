/*
 * Defines the values that carry a discovered or opened HID device and a battery reading taken from
 * it. HidStream2 bundles a report layout with caller-supplied write, read and dispose delegates,
 * so the stream object itself performs no I/O. DeviceEntry pairs a device path and layout with a
 * factory delegate that produces a HidStream2. BatteryReport2 stores one reading with the path and
 * layout it came from, and its Percent, RawState, Manufacturer and Product fields match the
 * outputs of HidProtocol.TryParseInputReport. DeviceEntry and BatteryReport2 are immutable values
 * whose equality, hashing, text, cloning and deconstruction all work field by field.
 */
using System;

namespace Devices
{
    internal sealed class HidStream2 : IDisposable
    {
        /// <summary>
        /// Kept until Dispose, so whoever builds the stream decides what releasing the device
        /// means.
        /// </summary>
        private Action disposeAction;

        /// <summary>
        /// The delegates are only stored here; none of them is invoked by the constructor.
        /// </summary>
        public HidStream2(ReportLayout layout, Action<byte[], int> write, Func<int, byte[]> read, Action dispose)
        {
            disposeAction = dispose;
            Layout = layout;
            Write = write;
            Read = read;
        }

        public ReportLayout Layout { get; }

        /// <summary>
        /// Write takes a byte buffer and an int, and Read takes an int and returns bytes. What the
        /// ints mean is left entirely to the supplied delegates.
        /// </summary>
        public Action<byte[], int> Write { get; }

        public Func<int, byte[]> Read { get; }

        public void Dispose()
        {
            // Runs the supplied action on every call. If null was passed to the constructor, this
            // throws NullReferenceException.
            disposeAction.Invoke();
        }
    }

    internal sealed class DeviceEntry : IEquatable<DeviceEntry?>
    {
        public DeviceEntry(string Path, ReportLayout Layout, Func<HidStream2> Open)
        {
            this.Path = Path;
            this.Layout = Layout;
            this.Open = Open;
        }

        /// <summary>
        /// Because the class is sealed this is identical for every instance and never makes two
        /// entries unequal by itself.
        /// </summary>
        private System.Type EqualityContract => typeof(DeviceEntry);

        public string Path { get; init; }

        public ReportLayout Layout { get; init; }

        /// <summary>
        /// A factory rather than an open stream, so creating or listing entries opens nothing. Each
        /// call returns whatever HidStream2 the delegate builds.
        /// </summary>
        public Func<HidStream2> Open { get; init; }

        public override string ToString()
        {
            // Produces text like "DeviceEntry { Path = ..., Layout = ReportLayout { ... }, Open =
            // ... }", with the delegate written through its own ToString.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(DeviceEntry));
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
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append($"{nameof(Path)} = ");
            builder.Append(Path);

            builder.Append($", {nameof(Layout)} = ");
            // ReportLayout.ToString reads ResponseCommand, so this throws when the layout's
            // DataLength is neither 32 nor 64.
            builder.Append(Layout.ToString());

            builder.Append($", {nameof(Open)} = ");
            builder.Append(Open);

            return true;
        }

        public static bool operator !=(DeviceEntry? left, DeviceEntry? right)
        {
            return !(left == right);
        }

        public static bool operator ==(DeviceEntry? left, DeviceEntry? right)
        {
            // Equal references, including two nulls, are equal. A null left side is unequal to a
            // non-null right side, and otherwise the instance Equals decides.
            return ReferenceEquals(left, right)
                   || left is not null
                   && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Mixes the type, Path, Layout and Open with a fixed multiplier. A null Path
            // contributes 0 through the default string comparer.
            return ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Path)) * -1521134295) + System.Collections.Generic.EqualityComparer<ReportLayout>.Default.GetHashCode(Layout)) * -1521134295 + System.Collections.Generic.EqualityComparer<Func<HidStream2>>.Default.GetHashCode(Open);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as DeviceEntry);
        }

        public bool Equals(DeviceEntry? other)
        {
            // Open delegates compare through Delegate.Equals, so two entries are equal only when
            // their factories have the same target and method, besides an equal path and layout.
            return ReferenceEquals(this, other)
                   || other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Path, other.Path) && System.Collections.Generic.EqualityComparer<ReportLayout>.Default.Equals(Layout, other.Layout) && System.Collections.Generic.EqualityComparer<Func<HidStream2>>.Default.Equals(Open, other.Open);
        }

        public DeviceEntry Clone()
        {
            // Shares the same Path, Layout value and Open delegate with the original.
            return new DeviceEntry(this);
        }

        private DeviceEntry(DeviceEntry original)
        {
            this.Path = original.Path;
            this.Layout = original.Layout;
            this.Open = original.Open;
        }

        /// <summary>
        /// Deconstructs in constructor order: path, layout, then the open factory.
        /// </summary>
        public void Deconstruct(out string Path, out ReportLayout Layout, out Func<HidStream2> Open)
        {
            Path = this.Path;
            Layout = this.Layout;
            Open = this.Open;
        }
    }

    internal sealed class BatteryReport2 : IEquatable<BatteryReport2?>
    {
        public BatteryReport2(string Path, ReportLayout Layout, int Percent, bool? Charging, byte RawState, int? Manufacturer, int? Product)
        {
            this.Path = Path;
            this.Layout = Layout;
            this.Percent = Percent;
            this.Charging = Charging;
            this.RawState = RawState;
            this.Manufacturer = Manufacturer;
            this.Product = Product;
        }

        private System.Type EqualityContract => typeof(BatteryReport2);

        public string Path { get; init; }

        public ReportLayout Layout { get; init; }

        public int Percent { get; init; }

        /// <summary>
        /// Stored independently of RawState, and nothing in this type derives one from the other.
        /// Null, true and false are three distinct values for equality.
        /// </summary>
        public bool? Charging { get; init; }

        public byte RawState { get; init; }

        /// <summary>
        /// Nullable, so a reading can be built without an identifier. Two nulls compare equal, and
        /// null is unequal to any number, including 0.
        /// </summary>
        public int? Manufacturer { get; init; }

        public int? Product { get; init; }

        public override string ToString()
        {
            // Produces text like "BatteryReport2 { Path = ..., Percent = 80, ... }". Nullable
            // fields print as an empty string when they have no value, since Nullable<T>.ToString
            // returns "" in that case.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(nameof(BatteryReport2));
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
            // Throws InsufficientExecutionStackException on a nearly exhausted stack before
            // anything is appended.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

            builder.Append($"{nameof(Path)} = ");
            builder.Append(Path);

            builder.Append($", {nameof(Layout)} = ");
            builder.Append(Layout.ToString());

            builder.Append($", {nameof(Percent)} = ");
            builder.Append(Percent.ToString());

            builder.Append($", {nameof(Charging)} = ");
            builder.Append(Charging.ToString());

            builder.Append($", {nameof(RawState)} = ");
            builder.Append(RawState.ToString());

            builder.Append($", {nameof(Manufacturer)} = ");
            builder.Append(Manufacturer.ToString());

            builder.Append($", {nameof(Product)} = ");
            builder.Append(Product.ToString());

            return true;
        }

        public static bool operator !=(BatteryReport2? left, BatteryReport2? right)
        {
            return !(left == right);
        }

        public static bool operator ==(BatteryReport2? left, BatteryReport2? right)
        {
            return ReferenceEquals(left, right)
                   || left is not null
                   && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // Folds all seven fields plus the type into one hash with the same multiply-and-add
            // pattern used by the other value types here.
            return ((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Path)) * -1521134295 + System.Collections.Generic.EqualityComparer<ReportLayout>.Default.GetHashCode(Layout)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(Percent)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool?>.Default.GetHashCode(Charging)) * -1521134295 + System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(RawState)) * -1521134295 + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(Manufacturer)) * -1521134295 + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(Product);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as BatteryReport2);
        }

        public bool Equals(BatteryReport2? other)
        {
            // All seven fields must match. For example, two readings of the same device that
            // differ only in RawState are unequal.
            return ReferenceEquals(this, other)
                   || other is not null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<string>.Default.Equals(Path, other.Path) && System.Collections.Generic.EqualityComparer<ReportLayout>.Default.Equals(Layout, other.Layout) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(Percent, other.Percent) && System.Collections.Generic.EqualityComparer<bool?>.Default.Equals(Charging, other.Charging) && System.Collections.Generic.EqualityComparer<byte>.Default.Equals(RawState, other.RawState) && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(Manufacturer, other.Manufacturer) && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(Product, other.Product);
        }

        public BatteryReport2 Clone()
        {
            // Copies every field into a new instance. Path and Layout are shared or copied exactly
            // as they are.
            return new BatteryReport2(this);
        }

        private BatteryReport2(BatteryReport2 original)
        {
            this.Path = original.Path;
            this.Layout = original.Layout;
            this.Percent = original.Percent;
            this.Charging = original.Charging;
            this.RawState = original.RawState;
            this.Manufacturer = original.Manufacturer;
            this.Product = original.Product;
        }

        /// <summary>
        /// Deconstructs in constructor order, ending with the two nullable identifiers.
        /// </summary>
        public void Deconstruct(out string Path, out ReportLayout Layout, out int Percent, out bool? Charging, out byte RawState, out int? Manufacturer, out int? Product)
        {
            Path = this.Path;
            Layout = this.Layout;
            Percent = this.Percent;
            Charging = this.Charging;
            RawState = this.RawState;
            Manufacturer = this.Manufacturer;
            Product = this.Product;
        }
    }
}
