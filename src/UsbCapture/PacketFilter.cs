using System.Globalization;

namespace UsbCapture;

/// <summary>A filter expression that does not parse; the message is shown to the user.</summary>
public sealed class PacketFilterException : Exception
{
    public PacketFilterException(string message) : base(message) { }
}

/// <summary>One row of a packet's details: its label and text, and the field and value a filter on it uses.</summary>
public sealed record FilterOption(string Label, string Value, string FilterField, string FilterValue);

/// <summary>A packet field's value for filtering: a number or a text.</summary>
public readonly struct FieldValue
{
    private readonly string? text;

    private FieldValue(bool isNumber, double number, string? text)
    {
        IsNumber = isNumber;
        Number = number;
        this.text = text;
    }

    public bool IsNumber { get; }

    public double Number { get; }

    public static FieldValue FromNumber(double number) => new(true, number, null);

    public static FieldValue FromText(string? text) => new(false, 0, text ?? string.Empty);

    /// <summary>Numbers in invariant form ("1.5"), texts as they are; a default value is empty.</summary>
    public string Format() => IsNumber ? Number.ToString(CultureInfo.InvariantCulture) : text ?? string.Empty;
}
