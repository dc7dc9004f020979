/*
 * Four channel states, with Unknown as zero and so the default.
 */
#nullable enable

namespace App.Aula;

internal enum ChannelKind
{
    Unknown = 0,
    Ready = 1,
    Busy = 2,
    Error = 3
}
