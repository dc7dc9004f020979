/*
 * Exposes a BatteryState-typed Channel and a cancellable asynchronous connect that yields an
 * EntitlementState.
 */
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Localization2;

public interface IDeviceConnector
{
    BatteryState Channel { get; }

    Task<EntitlementState> ConnectAsync(CancellationToken cancellationToken);
}
