/*
 * Defines the catalog's device I/O contracts and enums. DeviceConnection exposes its report
 * layout, a write-and-wait call taking a report id, a timeout, a reply predicate and an attempt
 * count, and a feature-report call that returns bytes. DeviceStream is a disposable, path-bound
 * stream with fixed write and read lengths, an optional interrupt read and a channel kind.
 */
using System;

namespace DeviceCatalog
{
    internal interface DeviceConnection
    {
        ReportLayout Layout { get; }
        byte[] WriteAndAwaitReply(byte[] request, byte reportId, int timeoutMs, Func<byte[], bool> isReply, int attempts);
        byte[] SendFeatureReport(byte[] request);
    }
    internal enum ReceiverState
    {
        Unknown = 0,
        Searching = 1,
        Pairing = 2,
        Paired = 3,
        Unpaired = 4,
        Failed = 5,
    }
    internal enum ModelKind
    {
        Unknown = 0,
        Aj159P = 1,
        DeluxM800Pro = 2,
    }
    internal enum DeviceFamily
    {
        Legacy = 0,
        Classic2 = 1,
        Extended = 2,
        Compact = 3,
        Modern = 4,
        Basic = 5,
        Advanced2 = 6,
        Secure = 7,
        Online = 8,
        Portable = 9,
        Pro = 10,
        Plus = 11,
        Edge = 12,
        Lite = 13,
        Rongyuan = 14,
        RongyuanReceiver = 15,
    }
    internal enum ChannelKind
    {
        Unknown = 0,
        Usb = 1,
        Dongle = 2,
        Bluetooth = 3,
        Virtual = 4,
    }
    internal interface DeviceStream : IDisposable
    {
        string Path { get; }
        ChannelKind Channel { get; }
        int WriteLength { get; }
        int ReadLength { get; }
        void Write(byte[] data);
        byte[] Read(int timeoutMs, bool interrupt);
        bool HasInterrupt { get; }
    }
}
