/*
 * Starts at one, so the default zero value matches no member.
 */
#nullable enable

namespace Localization2;

public enum BatteryState
{
    Low = 1,
    Full = 2
}
