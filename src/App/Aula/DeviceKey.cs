/*
 * A grouping key: one physical device key paired with a product id.
 */
namespace App.Aula;

internal readonly record struct DeviceKey(
    string PhysicalKey,
    ushort ProductId);
