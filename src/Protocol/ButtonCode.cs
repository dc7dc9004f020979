/*
 * Eight button codes numbered zero to seven, with Up as the default.
 */
#nullable enable

namespace Protocol;

internal enum ButtonCode
{
    Up = 0,
    Down = 1,
    Left = 2,
    Right = 3,
    Select = 4,
    Start = 5,
    Menu = 6,
    Home = 7
}
