/*
 * Three light modes, with Dim as zero and so the default.
 */
#nullable enable

namespace Protocol;

internal enum LightMode
{
    Dim = 0,
    Bright = 1,
    Flash = 2
}
