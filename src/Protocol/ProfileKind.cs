#nullable enable

namespace Protocol;

/// <summary>
/// Default is zero, the value when no profile is set.
/// </summary>
internal enum ProfileKind
{
    Default = 0,
    Basic = 1,
    Extended = 2
}
