/*
 * Creates probes for HID devices and returns null instead of throwing. The two factories differ
 * only in the default kind and the log messages. A probe whose stream came back null is disposed
 * before null is returned, and any exception from the constructor is logged and swallowed.
 */
using System;
using HidSharp;
using EasyBluetooth.Services;
using Localization;

namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe
    {
        /// <summary>
        /// The Primary default routes ReadStatus to the output-report path.
        /// </summary>
        public static HidBatteryProbe Open(HidDevice device, string displayName, DeviceKind kind = DeviceKind.Primary)
        {
            try
            {
                var probe = new HidBatteryProbe(device, kind, displayName);
                if (probe._stream == null)
                {
                    Logger.Warn($"{StringTable.BrO()}{displayName}", StringTable.Bro(), StringTable.BrP(), 153);
                    probe.Dispose();
                    return default;
                }
                return probe;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.Brp()}{displayName}{StringTable.VY()}{ex.Message}", StringTable.Bro(), StringTable.BrP(), 162);
                return default;
            }
        }

        /// <summary>
        /// The PrimaryAlt default sends ReadStatus down the vendor report path unless another kind
        /// is passed.
        /// </summary>
        public static HidBatteryProbe OpenFallback(HidDevice device, string displayName, DeviceKind kind = DeviceKind.PrimaryAlt)
        {
            try
            {
                var probe = new HidBatteryProbe(device, kind, displayName);
                if (probe._stream == null)
                {
                    Logger.Warn($"{StringTable.BrQ()}{displayName}", StringTable.Brq(), StringTable.BrP(), 181);
                    probe.Dispose();
                    return default;
                }
                return probe;
            }
            catch (Exception ex)
            {
                Logger.Warn($"{StringTable.BrR()}{displayName}{StringTable.VY()}{ex.Message}", StringTable.Brq(), StringTable.BrP(), 190);
                return default;
            }
        }
    }
}
