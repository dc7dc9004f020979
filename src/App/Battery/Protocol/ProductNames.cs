namespace App.Battery.Protocol;

/// <summary>
/// Names of Rapoo mice by product id, listed in the model catalogue beside the endpoints of
/// DeviceProtocol2.EndpointRegistry. No names are listed yet, so the list is empty.
/// </summary>
internal static class ProductNames
{
    internal static IReadOnlyList<(ushort ProductId, string Name)> Names { get; } = [];
}
