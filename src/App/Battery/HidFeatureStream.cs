/*
 * Turns a HidSharp device into a DeviceProtocol2.D description and supplies the stream wrapper
 * used to talk to it. Create filters on vendor and ignored PIDs and resolves a report layout
 * through several fallbacks. It may also build a Protocol.Y session, and it hands over a factory
 * that opens the device only when invoked. The wrapper holds the open HidStream and the device's
 * maximum feature length.
 */
using HidSharp;
using HidSharp.Reports;
using DeviceProtocol2;

namespace App.Battery;

internal sealed class HidFeatureStream(
    HidStream stream, int maxFeatureLength) : DeviceProtocol2.c, IDisposable
{
    public static DeviceProtocol2.D? Create(HidDevice device, string identifier, Func<string> modelResolver, Func<string, Protocol.ProcessDeviceStateMachine>? openAa = null)
    {
        if (device.VendorID != EndpointRegistry.VendorId || EndpointRegistry.IsIgnored(device.ProductID))
        {
            return null;
        }

        var endpoint = EndpointRegistry.GetEndpoint(device.ProductID);
        var inputLength = device.GetMaxInputReportLength();
        var outputLength = device.GetMaxOutputReportLength();
        var featureLength = device.GetMaxFeatureReportLength();
        ReportDescriptor? descriptor = null;
        DeviceProtocol2.b? layout = null;

        try
        {
            descriptor = device.GetReportDescriptor();
            layout = DeviceProtocol2.C.A(endpoint, descriptor, inputLength, outputLength, featureLength);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && endpoint != null && !endpoint.IsActive && !endpoint.IsKeyboard)
        {
            layout = DeviceProtocol2.C.A(endpoint, UsbCapture.z.A(device.DevicePath), inputLength);
            if (layout == null)
            {
                throw;
            }
        }

        // A descriptor that parsed but gave no layout gets a second pass for the same endpoints.
        // Each usage value is tried in order, and the path-based layout comes last.
        if (layout == null && endpoint != null && !endpoint.IsActive && !endpoint.IsKeyboard)
        {
            layout = descriptor != null
                ? descriptor.DeviceItems
                    .SelectMany(item => item.Usages.GetAllValues())
                    .Select(usage => DeviceProtocol2.C.A(endpoint, usage, inputLength))
                    .FirstOrDefault(candidate => candidate != null)
                : null;
            layout ??= DeviceProtocol2.C.A(endpoint, UsbCapture.z.A(device.DevicePath), inputLength);
        }

        if (layout == null)
        {
            return null;
        }

        var productId = (ushort)device.ProductID;
        var devicePath = device.DevicePath;
        Protocol.Y? session = null;
        // A session is built only when a descriptor was read and the layout's Family is its
        // default value. Its opener prefers openAa and falls back to a new t on the same path.
        if (descriptor != null && layout.Family == default)
        {
            var info = Protocol.Z.A(productId, descriptor, inputLength, outputLength);
            if (info != null)
            {
                session = new Protocol.Y(info, () => openAa?.Invoke(devicePath) ?? new t(devicePath));
            }
        }

        var model = endpoint?.Model
            ?? (session != null && Protocol.Z.rwk.TryGetValue(productId, out var knownModel) ? knownModel : modelResolver());

        return new DeviceProtocol2.D(
            identifier,
            devicePath,
            model,
            productId,
            endpoint,
            layout,
            Math.Max(inputLength > 0 ? inputLength : 64, layout.InputLength),
            () => new HidFeatureStream(device.Open(), featureLength),
            session);
    }

    /// <summary>
    /// A timeout comes back as 0 bytes rather than an exception, so 0 means no data.
    /// </summary>
    public int Read2(byte[] buffer, int timeout)
    {
        stream.ReadTimeout = timeout;
        try
        {
            return stream.Read(buffer, 0, buffer.Length);
        }
        catch (TimeoutException)
        {
            return 0;
        }
    }

    public void Write(byte[] buffer, int timeout)
    {
        stream.WriteTimeout = timeout;
        stream.Write(buffer);
    }

    /// <summary>
    /// Shorter buffers are copied into a full-length array so their leading bytes are sent, and the
    /// reply's prefix is copied back. A buffer longer than maxFeatureLength makes CopyTo throw.
    /// </summary>
    public void ReadFeature(byte[] buffer)
    {
        if (buffer.Length == maxFeatureLength)
        {
            stream.GetFeature(buffer);
            return;
        }

        var buf = new byte[maxFeatureLength];
        buffer.CopyTo(buf, 0);
        stream.GetFeature(buf);
        buf.AsSpan(0, buffer.Length).CopyTo(buffer);
    }

    public void Dispose() => stream.Dispose();
}
