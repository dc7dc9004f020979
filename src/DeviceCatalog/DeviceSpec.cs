/*
 * Immutable catalog entry for a vendor/product pair, with derived flags for shared matching and
 * Rongyuan-family feature reports, and a route key. As a record it compares by value over all its
 * positional fields, including Path.
 */
using EasyBluetooth.Models;
using Localization;

namespace DeviceCatalog
{
    internal sealed record DeviceSpec(ushort Vid, ushort Pid, DeviceFamily Family, DeviceType Type, string Name, bool Receiver, string Path, ulong ProductIdentity = 0UL)
    {
        public bool Shared
        {
            get
            {
                // Shared is true for an empty name or vendor 12815; otherwise only the one
                // vendor/product pair below.
                if (Name.Length != 0 && Vid != 12815)
                {
                    return Vid == 43173 && Pid == 8789;
                }
                return true;
            }
        }

        public bool UsesRongyuanFeature
        {
            get
            {
                DeviceFamily family = Family;
                return family == DeviceFamily.Rongyuan || family == DeviceFamily.RongyuanReceiver;
            }
        }

        public string Route
        {
            get
            {
                string hex = StringTable.HexFormat();
                // The route key is the hex vendor and product IDs joined by a separator.
                return $"{Vid.ToString(hex)}{StringTable.KeySeparator()}{Pid.ToString(hex)}";
            }
        }
    }
}
