/*
 * Record structs that identify a device by vendor, product and instance numbers and pair that
 * identity with a raw payload. PhysicalKey joins the three numbers with StringTable fragments and
 * lowercases the result, and DeviceId builds on it.
 */
using Localization;
using System;
using System.Linq;
using MelroLia.Devices;
using UsbCapture;

namespace Devices
{
    internal static partial class DeviceModels
    {
        internal readonly record struct DeviceIdentity2(MelroLia.Devices.D4XDevice Device, ushort VendorId, ushort ProductId, uint InstanceId, bool IsWireless)
        {
            public string PhysicalKey => string.Concat(
                StringTable.CFv(),
                VendorId.ToString(StringTable.hW()),
                StringTable.aIE(),
                ProductId.ToString(StringTable.hW()),
                StringTable.atw(),
                InstanceId.ToString()).ToLowerInvariant();

            /// <summary>
            /// When VendorId is 13623 and ProductId passes IsBootloaderProduct, the normalized
            /// product id is formatted and InstanceId is ignored, so such devices share one id;
            /// otherwise it is a prefix plus PhysicalKey.
            /// </summary>
            public string DeviceId => VendorId == 13623 && ProtocolHelper.IsBootloaderProduct(ProductId) ? BatteryTextFormatter.FormatDeviceStatus(StringTable.CFw(), VendorId, ProtocolHelper.NormalizeProductId(ProductId)) : StringTable.CFW() + PhysicalKey;

            public string DisplayName => StringTable.TQ();

            public string Describe() =>
                StringTable.CFX() + VendorId.ToString(StringTable.hW()) +
                StringTable.aWE() + ProductId.ToString(StringTable.hW()) +
                StringTable.BEW() + InstanceId +
                StringTable.BEZ() + IsWireless +
                StringTable.BIN() + PhysicalKey +
                StringTable.HK() + DeviceId;
        }


        /// <summary>
        /// Payload is an array, so record equality compares its reference, not its bytes.
        /// </summary>
        internal readonly record struct DevicePacket(DeviceIdentity2 Device, byte[] Payload);
    }
}
