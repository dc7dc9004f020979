/*
 * Exposes HID devices listed in DeviceCatalog3 to the battery monitor through one
 * DeviceBatteryRefresher, which scans and reports both use and which gets its devices from
 * EnumerateDevicesAsync. Each catalogued HidSharp device is wrapped in a HidPhysicalDevice keyed
 * from the scanned GUIDs. A HidPhysicalDevice lists its reports at construction and needs Open
 * before report I/O; after Dispose, Open may be called again.
 */
using App.Codecs;
using Devices;
using EasyBluetooth.Services.Providers;
using HidSharp;
using DeviceScanner = UsbCapture.DeviceScanner;

namespace Battery.Plugins;

/// <summary>
/// Gravastar provider: hands every scan and report request to one DeviceBatteryRefresher that
/// probes the catalogued HID interfaces.
/// </summary>
public sealed class LinkedProvider : IBatteryProvider
{
	private readonly DeviceBatteryRefresher refresher = new(EnumerateDevicesAsync);

	public string Name => GravastarPlugin.Manifest.BrandName;

	public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
	{
		// Passes null where ReportValueAsync passes the caller's value; that is the only
		// difference between the two entry points.
		return refresher.RefreshAsync(context, null, cancellationToken);
	}

	public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
	{
		return refresher.RefreshAsync(context, value, cancellationToken);
	}

	private static async Task<IReadOnlyList<PhysicalDevice>> EnumerateDevicesAsync(CancellationToken cancellationToken)
	{
		// GUIDs are scanned once per enumeration, before the HID list is read, and every device's
		// key lookup shares them.
		var guids = await DeviceScanner.ScanGuidsAsync(cancellationToken).ConfigureAwait(false);
		return DeviceList.Local.GetHidDevices()
			.Where(device => DeviceCatalog3.IsSupported(device.VendorID, device.ProductID))
			.Select(device => (PhysicalDevice)new HidPhysicalDevice(device, DeviceScanner.ResolveDeviceKey(device, guids)))
			.ToArray();
	}
}

/// <summary>
/// PhysicalDevice over one HidSharp interface; Reports lists the descriptor's input, output and
/// feature reports (lengths include the report id byte).
/// </summary>
internal sealed class HidPhysicalDevice : PhysicalDevice
{
	private readonly HidDevice device;
	private HidStream? stream;

	public HidPhysicalDevice(HidDevice device, string physicalKey)
	{
		this.device = device;
		PhysicalKey = physicalKey;
		Reports = ReadReports(device);
	}

	public string Path => device.DevicePath;

	public string PhysicalKey { get; }

	public int VendorId => device.VendorID;

	public int ProductId => device.ProductID;

	public IReadOnlyList<DeviceRecord2> Reports { get; }

	public void Open()
	{
		// A second Open keeps the existing stream instead of opening another.
		stream ??= device.Open();
	}

	public void SendFeatureReport(byte[] buffer) => Stream.SetFeature(buffer);

	public void GetFeatureReport(byte[] buffer) => Stream.GetFeature(buffer);

	public void WriteReport(byte[] buffer) => Stream.Write(buffer);

	public int ReadReport(byte[] buffer, int timeoutMs)
	{
		// Zero or negative timeouts are raised to 1 ms, so a timeoutMs of 0 becomes 1.
		Stream.ReadTimeout = Math.Max(1, timeoutMs);
		try
		{
			return Stream.Read(buffer, 0, buffer.Length);
		}
		catch (TimeoutException)
		{
			// A timeout reads as 0 bytes, while other exceptions reach the caller.
			return 0;
		}
	}

	public void Dispose()
	{
		stream?.Dispose();
		// With the field cleared, report calls throw until Open creates a new stream.
		stream = null;
	}

	/// <summary>
	/// Report calls made before Open or after Dispose throw here, naming the device path.
	/// </summary>
	private HidStream Stream => stream ?? throw new InvalidOperationException("HID interface not open: " + device.DevicePath);

	private static IReadOnlyList<DeviceRecord2> ReadReports(HidDevice device)
	{
		try
		{
			var descriptor = device.GetReportDescriptor();
			return descriptor.InputReports.Select(r => new DeviceRecord2(DeviceKind.Input, r.ReportID, r.Length))
				.Concat(descriptor.OutputReports.Select(r => new DeviceRecord2(DeviceKind.Output, r.ReportID, r.Length)))
				.Concat(descriptor.FeatureReports.Select(r => new DeviceRecord2(DeviceKind.Feature, r.ReportID, r.Length)))
				.ToArray();
		}
		catch (Exception)
		{
			// A descriptor that can't be read gives an empty report list rather than failing
			// construction.
			return Array.Empty<DeviceRecord2>();
		}
	}
}
