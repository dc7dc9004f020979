/*
 * Two-state switch where Off is zero and therefore the default.
 */
#nullable enable

namespace Protocol;

internal enum ToggleKind
{
    Off = 0,
    On = 1
}
