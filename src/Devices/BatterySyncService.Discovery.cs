/*
 * Builds route keys from uppercase four-digit hex ids, e.g. vendor 0x1A2B and product 0x3C give
 * "1A2B:003C".
 */
namespace Devices
{
    internal sealed partial class BatterySyncService
    {
        private static string BuildRouteKey(DeviceCandidate c) =>
            $"{c.VendorId:X4}:{c.ProductId:X4}";
    }
}
