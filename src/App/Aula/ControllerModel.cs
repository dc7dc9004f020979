/*
 * Holds one controller entry as an immutable value: a name, two product IDs, three flags and a
 * battery index that defaults to 6. Each primary-constructor argument is copied into a readonly
 * field, and the init-only properties read those fields and can replace them in object
 * initializers. Equality, hashing, ToString, Clone and Deconstruct all work over the same seven
 * fields in constructor order. Two separate instances with matching values therefore compare equal
 * and hash alike.
 */
using System;
namespace App.Aula;
/// <summary>
/// Sealed, so EqualityContract is always this exact type and Equals never has to deal with a
/// derived instance carrying extra state.
/// </summary>
internal sealed class ControllerModel(
    string Name,
    ushort DevicePid,
    ushort ReceiverPid,
    bool Passive = false,
    bool ExcludePanel = false,
    bool AsuraDirect = false,
    int BatteryIndex = 6) : IEquatable<ControllerModel>
{
    /// <summary>
    /// Each field takes its value once from the constructor argument of the same name; the init
    /// accessors are the only other writers, and only while the object is being initialized.
    /// </summary>
    private readonly string name = Name;
    private readonly ushort devicePid = DevicePid;
    private readonly ushort receiverPid = ReceiverPid;
    private readonly bool passive = Passive;
    private readonly bool excludePanel = ExcludePanel;
    private readonly bool asuraDirect = AsuraDirect;
    private readonly int batteryIndex = BatteryIndex;

    /// <summary>
    /// Compared in Equals and mixed into the hash, so value equality also requires the same runtime
    /// type.
    /// </summary>
    private Type EqualityContract => typeof(ControllerModel);

    public string Name
    {
        get => name;
        init => name = value;
    }

    public ushort DevicePid
    {
        get => devicePid;
        init => devicePid = value;
    }

    public ushort ReceiverPid
    {
        get => receiverPid;
        init => receiverPid = value;
    }

    public bool Passive
    {
        get => passive;
        init => passive = value;
    }

    public bool ExcludePanel
    {
        get => excludePanel;
        init => excludePanel = value;
    }

    public bool AsuraDirect
    {
        get => asuraDirect;
        init => asuraDirect = value;
    }

    public int BatteryIndex
    {
        get => batteryIndex;
        init => batteryIndex = value;
    }

    /// <summary>
    /// Builds the text as two table strings, then the member list from PrintMembers, then a space
    /// and a closing brace; since PrintMembers always returns true, the space is always added.
    /// </summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(Localization.StringTable.BLW());
        builder.Append(Localization.StringTable.RE());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Writes each property as a table-string label followed by its value, in constructor order;
    /// EnsureSufficientExecutionStack throws before the stack runs out if formatting ever recurses
    /// deeply.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(Localization.StringTable.aQB());
        builder.Append(Name);
        builder.Append(Localization.StringTable.BLw());
        builder.Append(DevicePid.ToString());
        builder.Append(Localization.StringTable.aOm());
        builder.Append(ReceiverPid.ToString());
        builder.Append(Localization.StringTable.BLX());
        builder.Append(Passive.ToString());
        builder.Append(Localization.StringTable.BLx());
        builder.Append(ExcludePanel.ToString());
        builder.Append(Localization.StringTable.BLY());
        builder.Append(AsuraDirect.ToString());
        builder.Append(Localization.StringTable.BLy());
        builder.Append(BatteryIndex.ToString());
        return true;
    }

    public static bool operator !=(ControllerModel? left, ControllerModel? right)
    {
        return !(left == right);
    }

    /// <summary>
    /// The reference check covers both-null and same-instance; otherwise a non-null left defers to
    /// Equals, so null == x is true only when x is also null.
    /// </summary>
    public static bool operator ==(ControllerModel? left, ControllerModel? right)
    {
        return (object?)left == right || (left is not null && left.Equals(right));
    }

    /// <summary>
    /// Starts from the type's hash and, for each field in constructor order, multiplies the running
    /// value by -1521134295 and adds that field's hash, so the same values in a different order
    /// give a different result.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((((System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295
                     + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295
                    + System.Collections.Generic.EqualityComparer<ushort>.Default.GetHashCode(devicePid)) * -1521134295
                   + System.Collections.Generic.EqualityComparer<ushort>.Default.GetHashCode(receiverPid)) * -1521134295
                  + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(passive)) * -1521134295
                 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(excludePanel)) * -1521134295
                + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(asuraDirect)) * -1521134295
               + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(batteryIndex);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ControllerModel);
    }

    /// <summary>
    /// Returns true at once on the same reference, then requires a non-null other of the same
    /// contract type and equal values in all seven fields; the name is compared ordinally through
    /// the default string comparer.
    /// </summary>
    public bool Equals(ControllerModel? other)
    {
        return (object?)this == other || (other is not null && EqualityContract == other.EqualityContract &&
                                          System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) &&
                                          System.Collections.Generic.EqualityComparer<ushort>.Default.Equals(devicePid, other.devicePid) &&
                                          System.Collections.Generic.EqualityComparer<ushort>.Default.Equals(receiverPid, other.receiverPid) &&
                                          System.Collections.Generic.EqualityComparer<bool>.Default.Equals(passive, other.passive) &&
                                          System.Collections.Generic.EqualityComparer<bool>.Default.Equals(excludePanel, other.excludePanel) &&
                                          System.Collections.Generic.EqualityComparer<bool>.Default.Equals(asuraDirect, other.asuraDirect) &&
                                          System.Collections.Generic.EqualityComparer<int>.Default.Equals(batteryIndex, other.batteryIndex));
    }

    /// <summary>
    /// Returns a new instance that is equal to this one but is not the same reference, built by the
    /// private copy constructor.
    /// </summary>
    public ControllerModel Clone()
    {
        return new ControllerModel(this);
    }

    /// <summary>
    /// Passes the original's fields straight into the primary constructor, so a copy keeps values
    /// set through init accessors rather than falling back to defaults such as BatteryIndex 6.
    /// </summary>
    private ControllerModel(ControllerModel original)
        : this(original.name, original.devicePid, original.receiverPid, original.passive, original.excludePanel, original.asuraDirect, original.batteryIndex)
    {
    }

    /// <summary>
    /// Out parameters follow constructor order, so positional deconstruction lines up with how an
    /// instance is created.
    /// </summary>
    public void Deconstruct(out string name, out ushort devicePid, out ushort receiverPid, out bool passive, out bool excludePanel, out bool asuraDirect, out int batteryIndex)
    {
        name = Name;
        devicePid = DevicePid;
        receiverPid = ReceiverPid;
        passive = Passive;
        excludePanel = ExcludePanel;
        asuraDirect = AsuraDirect;
        batteryIndex = BatteryIndex;
    }
}
