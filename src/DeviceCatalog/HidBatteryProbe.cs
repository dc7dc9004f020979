/*
 * Declares the probe's shared state: device, stream and identity fields, cancellation and disposal
 * state, and the byte prefixes the response parsers look for.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using HidSharp;
using EasyBluetooth.Services;

namespace DeviceCatalog
{
    public sealed partial class HidBatteryProbe : IDisposable
    {
        #region Fields and properties
        private CancellationToken _cancellationToken;
        private HidDevice _device;
        private HidStream _stream;
        private string _devicePath;
        private ushort _vendorId;
        private ushort _productId;
        private string _displayName;
        private DeviceKind _kind;
        private bool _disposed;
        /// <summary>
        /// TryLocateBatteryByte searches for these three prefixes at offsets 0 and 1. StatusPrefix
        /// is matched by TryParseStatusReport.
        /// </summary>
        private static readonly byte[] ShortBatteryPrefix = { 0x82, 0x01 };
        private static readonly byte[] LongBatteryPrefix = { 0x82, 0x08, 0x00, 0x00 };
        private static readonly byte[] ExtendedBatteryPrefix = { 0xFA, 0x0F, 0x01, 0x00, 0x03, 0x03, 0x00, 0x00 };
        private static readonly byte[] StatusPrefix = { 0x02, 0x96, 0x24 };
        #endregion
    }
}
