namespace Devices;

/// <summary>One enumerated HID interface with its product name and physical key.</summary>
internal sealed record DeviceTuple<TDevice, TName, TKey>(TDevice Device, TName ProductName, TKey PhysicalKey);
