namespace App.Battery.Protocol;

/// <summary>
/// Names of Rapoo mice by product id, for ids that EndpointRegistry in DeviceProtocol2 does not
/// list. The tree gives no such names, so the list is empty.
/// </summary>
internal static class ProductNames
{
    internal static IReadOnlyList<(ushort ProductId, string Name)> Names { get; } = [];
}
