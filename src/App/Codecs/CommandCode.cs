/*
 * Eight codes numbered zero to seven, with Idle as the default.
 */
#nullable enable

namespace App.Codecs;

internal enum CommandCode
{
    Idle = 0,
    Active = 1,
    Paused = 2,
    Resumed = 3,
    Stopped = 4,
    Halted = 5,
    Faulted = 6,
    Recovering = 7
}
