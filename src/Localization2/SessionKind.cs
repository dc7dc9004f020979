/*
 * Three session directions, with Read as zero and so the default.
 */
#nullable enable

namespace Localization2;

internal enum SessionKind
{
    Read = 0,
    Write = 1,
    Both = 2
}
