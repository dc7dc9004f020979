/*
 * Declares what a HID device connection offers: identifying properties, its report list, sending
 * feature, output or request data, and reading reports with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;

namespace Devices2;

internal interface IHidDevice : IDisposable
{
    string PhysicalKey { get; }
    string Path { get; }
    int ProductId { get; }

    /// <summary>
    /// Implementers get this fixed vendor identifier unless they supply their own.
    /// </summary>
    int VendorId => 0x1B1C;

    IReadOnlyList<HidReport> Reports { get; }

    string BragiProtocol { get; }

    void Close();

    void SendFeatureReport(byte[] data);

    void SendOutputReport(byte[] data);

    void SendRequest(byte[] data);

    int ReadReport(byte[] data, int timeout);
}
