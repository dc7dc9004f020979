using EasyBluetooth.Services.Providers;
using Protocol;

namespace BatteryProviders2;

/// <summary>
/// Eweadn provider of BatteryPlugin4: every scan and level request runs one HidBatteryScanner
/// pass over the HID interfaces (one pass at a time).
/// </summary>
public sealed class HidBatteryProvider2 : IBatteryProvider
{
    private readonly HidBatteryScanner scanner = new();

    public string Name => BatteryPlugin4.DefaultMetadata.BrandName;

    public Task StartScanAsync(IBatteryProviderContext context, CancellationToken cancellationToken)
        => scanner.CollectBatteryNamesAsync(context, null, cancellationToken);

    public Task ReportValueAsync(IBatteryProviderContext context, int value, CancellationToken cancellationToken)
        => scanner.CollectBatteryNamesAsync(context, value, cancellationToken);
}
