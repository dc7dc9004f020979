/*
 * Five levels numbered from Ok at zero to Fatal at four.
 */
#nullable enable

namespace Localization2;

public enum EventKind
{
    Ok = 0,
    Warn = 1,
    Err = 2,
    Crit = 3,
    Fatal = 4
}
