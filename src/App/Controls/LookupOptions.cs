/*
 * Immutable holder of an index, a text value and a number, all required.
 */
namespace App.Controls;

public sealed class LookupOptions
{
    public required int Index { get; init; }
    public required string StringValue { get; init; }
    public required int NumericValue { get; init; }
}
