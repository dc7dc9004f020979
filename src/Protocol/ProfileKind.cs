#nullable enable

namespace Protocol;

/// <summary>
/// None is zero, the default when no profile is set.
/// </summary>
internal enum ProfileKind
{
    None = 0,
    Basic = 1,
    Extended = 2
}
