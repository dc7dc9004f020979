/*
 * Builds a probe from a HidSharp device and exposes its identity. The constructor copies the path
 * and IDs and opens the stream last. A null path becomes empty, which the read strategies that use
 * the path reject.
 */
namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe
    {
        #region Fields and properties
        /// <summary>
        /// long.MaxValue means no deadline.
        /// </summary>
        private long _deadline = long.MaxValue;

        private HidBatteryProbe(HidSharp.HidDevice device, DeviceKind deviceType, string displayName)
        {
            _device = device;
            _devicePath = device.DevicePath ?? string.Empty;
            _vendorId = (ushort)device.VendorID;
            _productId = (ushort)device.ProductID;
            _kind = deviceType;
            _displayName = displayName;
            _stream = device.Open();
        }

        public string DisplayName => _displayName;

        public string DevicePath => _devicePath;

        public ushort VendorId => _vendorId;

        public ushort ProductId => _productId;

        public DeviceKind DeviceType => _kind;
        #endregion
    }
}
