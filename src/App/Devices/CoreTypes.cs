/*
 * Defines two immutable types that compare by value: a battery reading struct (Percent,
 * IsCharging, ChargingFlag) and a sealed frame header class (Kind, Id, Length). Each type uses the
 * same fixed member list for Equals, GetHashCode, ToString and Deconstruct, so two instances with
 * equal members are equal under ==, hash alike, and can be swapped for each other as dictionary
 * keys. ToString writes a label and " { ", lets PrintMembers append each member name directly
 * followed by its value, then closes with a space and "}".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Devices;

internal readonly struct BatteryStatus3 : IEquatable<BatteryStatus3>
{
    public int Percent { get; init; }
    public bool IsCharging { get; init; }
    public byte ChargingFlag { get; init; }

    /// <summary>
    /// Stores the arguments with no range check, so a Percent below 0 or above 100 is kept
    /// unchanged.
    /// </summary>
    public BatteryStatus3(int Percent,bool IsCharging,byte ChargingFlag)
    {
        this.Percent = Percent;
        this.IsCharging = IsCharging;
        this.ChargingFlag = ChargingFlag;
    }

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        stringBuilder.Append("ChargingFlag");
        stringBuilder.Append(" { ");
        // PrintMembers returns true on every path, so the space before the closing brace is always
        // written.
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(" ");
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        _ = builder.Append("Percent");
        _ = builder.Append(Percent);
        _ = builder.Append(", ");
        _ = builder.Append("IsCharging");
        _ = builder.Append(IsCharging);
        _ = builder.Append(", ");
        _ = builder.Append("ChargingFlag");
        _ = builder.Append(ChargingFlag);
        return true;
    }

    /// <summary>
    /// As a struct this type has no null case, and != is defined as the negation of ==, so the two
    /// operators cannot disagree.
    /// </summary>
    public static bool operator !=(BatteryStatus3 left, BatteryStatus3 right) => !(left == right);

    public static bool operator ==(BatteryStatus3 left, BatteryStatus3 right) => left.Equals(right);

    /// <summary>
    /// Folds the three members in declaration order, multiplying by the same constant at each step;
    /// it reads the same members as Equals, so equal values give equal hashes.
    /// </summary>
    public override int GetHashCode() => ((EqualityComparer<int>.Default.GetHashCode(Percent) * -1521134295)
            + EqualityComparer<bool>.Default.GetHashCode(IsCharging)) * -1521134295
            + EqualityComparer<byte>.Default.GetHashCode(ChargingFlag);

    /// <summary>
    /// A boxed BatteryStatus3 is unboxed and compared member by member, while null or any other
    /// type gives false.
    /// </summary>
    public override bool Equals(object? obj) => obj is BatteryStatus3 other && Equals(other);

    public bool Equals(BatteryStatus3 other) => EqualityComparer<int>.Default.Equals(Percent, other.Percent)
            && EqualityComparer<bool>.Default.Equals(IsCharging, other.IsCharging)
            && EqualityComparer<byte>.Default.Equals(ChargingFlag, other.ChargingFlag);

    /// <summary>
    /// Supports positional syntax such as var (p, c, f) = status, with the outputs in declaration
    /// order.
    /// </summary>
    public void Deconstruct(out int Percent, out bool IsCharging, out byte ChargingFlag)
    {
        Percent = this.Percent;
        IsCharging = this.IsCharging;
        ChargingFlag = this.ChargingFlag;
    }
}

internal sealed class FrameHeader : IEquatable<FrameHeader>
{
    public ReportKind Kind { get; init; }
    public byte Id { get; init; }
    public int Length { get; init; }


    public FrameHeader(ReportKind Kind, byte Id, int Length)
    {
        this.Kind = Kind;
        this.Id = Id;
        this.Length = Length;
    }

    /// <summary>
    /// Equality checks this value as well as the members; because the class is sealed it is always
    /// typeof(FrameHeader) here.
    /// </summary>
    private Type EqualityContract => typeof(FrameHeader);

    public override string ToString()
    {
        StringBuilder stringBuilder = new();
        _ = stringBuilder.Append("DeviceKind");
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
        _ = builder.Append("Kind");
        _ = builder.Append(Kind);
        _ = builder.Append(", ");
        _ = builder.Append("Id");
        _ = builder.Append(Id);
        _ = builder.Append(", ");
        _ = builder.Append("Length");
        _ = builder.Append(Length);
        return true;
    }

    public static bool operator !=(FrameHeader? left, FrameHeader? right) => !(left == right);

    /// <summary>
    /// Two nulls are equal and a null on one side only is unequal; otherwise the typed Equals
    /// decides.
    /// </summary>
    public static bool operator ==(FrameHeader? left, FrameHeader? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public override int GetHashCode() => (((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295) + EqualityComparer<ReportKind>.Default.GetHashCode(Kind)) * -1521134295
            + EqualityComparer<byte>.Default.GetHashCode(Id)) * -1521134295
            + EqualityComparer<int>.Default.GetHashCode(Length);

    /// <summary>
    /// The as cast turns null and any non-FrameHeader object into null, which the typed Equals
    /// rejects.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as FrameHeader);

    public bool Equals(FrameHeader? other) => ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract
            && EqualityComparer<ReportKind>.Default.Equals(Kind, other.Kind)
            && EqualityComparer<byte>.Default.Equals(Id, other.Id)
            && EqualityComparer<int>.Default.Equals(Length, other.Length));

    /// <summary>
    /// Returns a new instance that equals this one under == but is not the same reference.
    /// </summary>
    public FrameHeader Clone() => new(this);

    private FrameHeader(FrameHeader original)
    {
        Kind = original.Kind;
        Id = original.Id;
        Length = original.Length;
    }

    public void Deconstruct(out ReportKind Kind, out byte Id, out int Length)
    {
        Kind = this.Kind;
        Id = this.Id;
        Length = this.Length;
    }
}
