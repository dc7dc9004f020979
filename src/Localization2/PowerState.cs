/*
 * Three states, with Normal as zero and so the default.
 */
#nullable enable

namespace Localization2;

public enum PowerState
{
    Normal = 0,
    Fast = 1,
    Slow = 2
}
