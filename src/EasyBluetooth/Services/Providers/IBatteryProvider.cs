/*
 * Defines the battery provider contract: a display name, an asynchronous scan and an asynchronous
 * value report, each given an IBatteryProviderContext and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace EasyBluetooth.Services.Providers
{
    public interface IBatteryProvider
    {
        string Name { get; }
        Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken);
        Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken);
    }
}
