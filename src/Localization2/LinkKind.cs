/*
 * Starts at one, so the default zero value matches no member.
 */
#nullable enable

namespace Localization2;

public enum LinkKind
{
    Primary = 1,
    Secondary = 2
}
