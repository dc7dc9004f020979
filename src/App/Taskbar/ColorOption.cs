/*
 * Holds an option's id, label, inclusive integer bounds and default hex text.
 */
namespace App.Taskbar;

public sealed record ColorOption(
    string Id,
    string Label,
    int MinInclusive,
    int MaxInclusive,
    string DefaultHex);
