using HidSharp;

// The namespace FeatureReportDevice imports for it. Under DeviceProfiles it would clash with
// App.Devices.HidDeviceScanner in files that import both.
namespace MouseMode.Ui;

/// <summary>
/// The HID interfaces of one vendor (and product, when given) with their report lengths, from
/// which the Razer feature-report channels pick the interface they open.
/// </summary>
internal static class HidDeviceScanner
{
    internal sealed record HidDeviceInfo(ushort ProductId, string DevicePath, int FeatureReportLength, int InputReportLength);

    internal static List<HidDeviceInfo> Enumerate(ushort vendorId, ushort? productId = null) =>
        DeviceList.Local.GetHidDevices(vendorId, productId)
            .Select(device => new HidDeviceInfo(
                (ushort)device.ProductID,
                device.DevicePath,
                device.GetMaxFeatureReportLength(),
                device.GetMaxInputReportLength()))
            .ToList();
}
