using BatteryProviders;
using EasyBluetooth.Models;
using Program.Tests.DevicesB;
using Xunit;

namespace Program.Tests.BatteryService;

public class XboxProviderTests
{
    [Fact]
    public async Task PassWhoseControllerScanFailsLeavesTheXboxSourceUnrefreshed()
    {
        // No WinRT here: discovery finds nothing and the Bluetooth step after it throws, so the
        // pass has no complete device set to refresh DeviceSource.Xbox with.
        var context = new ProviderContextDouble();
        await new XboxBatteryProvider(new App.Controls.DeviceBatteryReader()).ReportValueAsync(context, 1, CancellationToken.None);
        Assert.DoesNotContain(context.Refreshed, r => r.Source == DeviceSource.Xbox);
    }
}
