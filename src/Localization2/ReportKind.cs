/*
 * Three report kinds: Input zero, Output one, Feature two.
 */
#nullable enable

namespace Localization2;

public enum ReportKind
{
    Input = 0,
    Output = 1,
    Feature = 2
}
