/*
 * Three power levels, with Low as zero and so the default.
 */
#nullable enable

namespace Protocol;

internal enum PowerMode
{
    Low = 0,
    Medium = 1,
    High = 2
}
