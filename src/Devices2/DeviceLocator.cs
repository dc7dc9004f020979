/*
 * Maps a HID device path to an identifier for the ancestor device node whose ID starts with a
 * prefix built from 0x412C and the device's ProductID. It turns the path into a device instance
 * ID, locates that node through cfgmgr32, and walks up the parent chain. It returns the hash of
 * the first matching ancestor's ID, or null if any step fails.
 */
using System;
using System.Runtime.InteropServices;
using BatteryProtocol;
using Localization;

namespace Devices2
{
    internal static class DeviceLocator
    {
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Locate_DevNodeW(out uint pdnDevInst, string pDeviceID, uint ulFlags);
        [DllImport("cfgmgr32.dll")]
        private static extern uint CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_IDW(uint dnDevInst, [Out] char[] pBuffer, int BufferLen, uint ulFlags);

        internal static string? FindDeviceInstancePath(HidSharp.HidDevice hidDevice)
        {
            string s = hidDevice.DevicePath;
            // A result of -1 (no marker) or a marker inside the prefix fails the length check, so
            // the Substring below always has a positive length.
            int refl = s.IndexOf(StringTable.ajX(), StringComparison.Ordinal);
            if (!OperatingSystem.IsWindows() || !s.StartsWith(StringTable.Bix(), StringComparison.OrdinalIgnoreCase) || refl <= StringTable.Bix().Length)
            {
                return null;
            }

            // Drops the first four characters and turns '#' into '\\' to form the instance ID that
            // CM_Locate_DevNodeW accepts; any nonzero status means failure.
            var win_path = s.Substring(4, refl - 4).Replace('#', '\\');
            if (CM_Locate_DevNodeW(out uint res, win_path, 0) != 0)
            {
                return null;
            }
            string t = StringTable.BiY() + ((ushort)0x412C).ToString(StringTable.hW()) + StringTable.atr() + hidDevice.ProductID.ToString(StringTable.hW()) + StringTable.aDr();
            char[] arr = new char[200];
            // The loop ends with null once CM_Get_Parent fails, for example after passing the
            // root.
            while (CM_Get_Parent(out uint par, res, 0) == 0)
            {
                if (CM_Get_Device_IDW(par, arr, arr.Length, 0) != 0)
                {
                    return null;
                }

                // The returned ID is NUL-terminated within the 200-char buffer.
                int ind = Array.IndexOf(arr, '\0');
                if (ind < 0)
                {
                    return null;
                }

                string curr = new(arr, 0, ind);
                if (curr.StartsWith(t, StringComparison.OrdinalIgnoreCase))
                {
                    // Upper-casing gives the same hash for IDs that differ only in case, matching
                    // the case-insensitive comparison.
                    return StringTable.Biy() + DevicePathNormalizer.ComputePathHash(curr.ToUpperInvariant());
                }
                res = par;
            }

            return null;
        }
    }
}
