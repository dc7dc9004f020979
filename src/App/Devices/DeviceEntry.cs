namespace App.Devices;

/// <summary>
/// A known model: the key that ends a device id and the name shown for it.
/// </summary>
internal sealed record DeviceEntry(string Key, string Name, bool Compx = false);
