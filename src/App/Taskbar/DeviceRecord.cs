/*
 * Snapshot of one device; SafeBattery is -1 when restricted or offline (unless historical),
 * otherwise battery clamped to -1..100.
 */
using System;

namespace App.Taskbar;

public readonly record struct DeviceRecord(string Key, string Name, int Battery, bool Restricted, bool Offline, bool Placeholder = false, bool Hidden = false, bool Historical = false)
{
    public int SafeBattery => Restricted || (Offline && !Historical) ? -1 : Math.Clamp(Battery, -1, 100);
}
