/*
 * Three error levels, with None as zero and so the default.
 */
#nullable enable

namespace Localization2;

public enum ErrorKind
{
    None = 0,
    Soft = 1,
    Hard = 2
}
