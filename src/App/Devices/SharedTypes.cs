/*
 * Defines two immutable sealed classes that compare by value: a VendorId and ProductId pair, and a
 * DeviceReport that joins a DeviceEntry model with an optional BatteryStatus3 reading, a
 * Contradiction flag and an optional Path. Each class compares its runtime type and then every
 * member, builds its hash from those same values in the same order, and offers Clone and
 * Deconstruct. DeviceReport passes the Battery reading to that type's own Equals, GetHashCode and
 * ToString, so its equality and text depend on BatteryStatus3's rules.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Devices;

internal sealed class UsbDeviceId : IEquatable<UsbDeviceId>
{
    public int VendorId { get; init; }
    public int ProductId { get; init; }

    public UsbDeviceId(int VendorId, int ProductId)
    {
        this.VendorId = VendorId;
        this.ProductId = ProductId;
    }

    /// <summary>
    /// Because the class is sealed this always yields typeof(UsbDeviceId), so the type check in
    /// Equals only fails for a different class.
    /// </summary>
    private Type EqualityContract => typeof(UsbDeviceId);

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        _ = stringBuilder.Append("DeviceIdentity");
        _ = stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            _ = stringBuilder.Append(' ');
        }
        _ = stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws before anything is appended if the thread's stack is close to its limit.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append("VendorId");
        _ = builder.Append(VendorId);
        _ = builder.Append(", ");
        _ = builder.Append("ProductId");
        _ = builder.Append(ProductId);
        return true;
    }

    public static bool operator !=(UsbDeviceId? left, UsbDeviceId? right) => !(left == right);

    /// <summary>
    /// Both null gives true and exactly one null gives false; otherwise Equals compares the two
    /// ids.
    /// </summary>
    public static bool operator ==(UsbDeviceId? left, UsbDeviceId? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Starts from the type's hash and then folds VendorId and ProductId in order, so the pair (1,
    /// 2) and the pair (2, 1) generally hash differently.
    /// </summary>
    public override int GetHashCode() => ((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295)
        + EqualityComparer<int>.Default.GetHashCode(VendorId)) * -1521134295
        + EqualityComparer<int>.Default.GetHashCode(ProductId);

    public override bool Equals(object? obj) => Equals(obj as UsbDeviceId);

    public bool Equals(UsbDeviceId? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract
        && EqualityComparer<int>.Default.Equals(VendorId, other.VendorId)
        && EqualityComparer<int>.Default.Equals(ProductId, other.ProductId));

    /// <summary>
    /// Copies both ids into a new instance through the private constructor; the copy equals the
    /// original but is a separate reference.
    /// </summary>
    public UsbDeviceId Clone() => new(this);

    private UsbDeviceId(UsbDeviceId original)
    {
        VendorId = original.VendorId;
        ProductId = original.ProductId;
    }

    public void Deconstruct(out int VendorId, out int ProductId)
    {
        VendorId = this.VendorId;
        ProductId = this.ProductId;
    }
}

internal sealed class DeviceReport : IEquatable<DeviceReport>
{
    public DeviceEntry Model { get; init; }
    public BatteryStatus3? Battery { get; init; }
    public bool Contradiction { get; init; }
    public string? Path { get; init; }

    /// <summary>
    /// Contradiction defaults to false and Path to null, so callers can pass only a model and a
    /// battery value.
    /// </summary>
    public DeviceReport(DeviceEntry Model,BatteryStatus3? Battery,bool Contradiction = false,string? Path = null)
    {
        this.Model = Model;
        this.Battery = Battery;
        this.Contradiction = Contradiction;
        this.Path = Path;
    }

    private Type EqualityContract => typeof(DeviceReport);

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        _ = stringBuilder.Append("DeviceStateFact");
        _ = stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            _ = stringBuilder.Append(' ');
        }
        _ = stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        _ = builder.Append("Model");
        _ = builder.Append(Model);
        _ = builder.Append(", ");
        _ = builder.Append("Battery");
        // A null Battery appends nothing, while a present Battery appends the text from
        // BatteryStatus3.ToString.
        _ = builder.Append(Battery);
        _ = builder.Append(", ");
        _ = builder.Append("Contradiction");
        _ = builder.Append(Contradiction);
        _ = builder.Append(", ");
        _ = builder.Append("Path");
        // A null Path appends nothing, leaving the line ending in "Path".
        _ = builder.Append(Path);
        return true;
    }

    public static bool operator !=(DeviceReport? left, DeviceReport? right) => !(left == right);

    public static bool operator ==(DeviceReport? left, DeviceReport? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Feeds the type and then all four members in declaration order; a null Battery or Path hashes
    /// to a fixed value, so reports that differ only by a null in one of these members still hash
    /// the same way every time.
    /// </summary>
    public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
        + EqualityComparer<DeviceEntry>.Default.GetHashCode(Model)) * -1521134295
        + EqualityComparer<BatteryStatus3?>.Default.GetHashCode(Battery)) * -1521134295
        + EqualityComparer<bool>.Default.GetHashCode(Contradiction)) * -1521134295
        + EqualityComparer<string?>.Default.GetHashCode(Path);

    public override bool Equals(object? obj) => Equals(obj as DeviceReport);

    public bool Equals(DeviceReport? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract
        && EqualityComparer<DeviceEntry>.Default.Equals(Model, other.Model)
        && EqualityComparer<BatteryStatus3?>.Default.Equals(Battery, other.Battery)
        && EqualityComparer<bool>.Default.Equals(Contradiction, other.Contradiction)
        && EqualityComparer<string?>.Default.Equals(Path, other.Path));

    public DeviceReport Clone() => new(this);

    /// <summary>
    /// Assigns each field as it is, without cloning any member, so a reference-type Model is shared
    /// between the original and the copy.
    /// </summary>
    private DeviceReport(DeviceReport original)
    {
        Model = original.Model;
        Battery = original.Battery;
        Contradiction = original.Contradiction;
        Path = original.Path;
    }

    public void Deconstruct(out DeviceEntry Model, out BatteryStatus3? Battery, out bool Contradiction, out string? Path)
    {
        Model = this.Model;
        Battery = this.Battery;
        Contradiction = this.Contradiction;
        Path = this.Path;
    }
}
