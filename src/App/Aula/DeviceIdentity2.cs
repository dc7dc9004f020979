/*
 * An immutable HID identity that formats its IDs as a hex route and its connection kind as a role.
 */
using EasyBluetooth.Models;

namespace App.Aula;

sealed record DeviceIdentity2(ushort Vid, ushort Pid, uint Usage, ChannelKind Family, bool Wireless, string Model,
    DeviceType Type, bool H5Target = false)
{
    public string Route => $"{Vid:X4}:{Pid:X4}";

    public string Role => Wireless ? "wireless" : "wired";
}
