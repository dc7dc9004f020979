/*
 * Three kinds numbered zero to two, with Alpha as the default.
 */
#nullable enable

namespace Localization2;

public enum ConnectionKind
{
    Alpha = 0,
    Beta = 1,
    Gamma = 2
}
