/*
 * Extends IBatteryProvider with GetBatteryAsync, which takes the provider context, an int value
 * and a device id, and completes without a result.
 */
using System.Threading;
using System.Threading.Tasks;
using EasyBluetooth.Services.Providers;

namespace BatteryProviders
{
    public interface IContextualBatteryProvider : IBatteryProvider
    {
        Task GetBatteryAsync(IBatteryProviderContext context, int value, string deviceId, CancellationToken cancellationToken);
    }
}
