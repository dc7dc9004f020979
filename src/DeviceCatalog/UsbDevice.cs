using System;
using System.Collections.Generic;

namespace DeviceCatalog
{
    /// <summary>
    /// One catalogue device of DeviceRegistry: its wired id and the receivers it pairs with.
    /// A null receiver list is kept as an empty one, so callers can always enumerate it.
    /// </summary>
    public sealed record UsbDevice(string DisplayName, uint Id, ushort VendorId, ushort WiredPid, string Category, string Series, IReadOnlyList<ReceiverEntry> receivers)
    {
        public IReadOnlyList<ReceiverEntry> Receivers { get; } = receivers ?? Array.Empty<ReceiverEntry>();
    }

    /// <summary>
    /// A receiver id of a catalogue device; Type names the receiver kind shown in model names.
    /// </summary>
    public sealed record ReceiverEntry(string Type, ushort VendorId, ushort ProductId);

    /// <summary>
    /// Product filter of the catalogue's vendor list.
    /// </summary>
    internal static class ProductFilter
    {
        /// <summary>
        /// True for an entry without a wired id (product id 0), whose vendor comes in only
        /// through its receivers.
        /// </summary>
        public static bool HasNoWiredId(ushort vendorId, ushort productId) => productId == 0;
    }
}
