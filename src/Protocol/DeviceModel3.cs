/*
 * Immutable model record pairing a product name, a display name and a model key.
 */
namespace Protocol;

internal sealed record DeviceModel3(string ProductName, string DeviceName, string ModelKey);
