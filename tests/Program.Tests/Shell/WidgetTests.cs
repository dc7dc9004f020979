/*
 * Checks WidgetWindow.SelectDevices, which picks the devices a widget lists.
 */
using EasyBluetooth.Models;
using Xunit;

namespace Program.Tests.Shell;

public class WidgetTests
{
    [Fact]
    public void WidgetShowsItsOwnDeviceOrTheDevicesNotSplitOff()
    {
        var devices = new[]
        {
            new DeviceModel { DeviceId = "a" },
            new DeviceModel { DeviceId = "b" },
            new DeviceModel { DeviceId = "p", IsPlaceholder = true },
        };
        // With no widget id, split-off ids are dropped regardless of case ("A" removes "a"), and
        // placeholders are left out.
        Assert.Equal(new[] { "b" }, EasyBluetooth.WidgetWindow.SelectDevices(devices, null, new[] { "A" }).Select(d => d.Id));
        // A widget's own id selects just that device.
        Assert.Equal(new[] { "a" }, EasyBluetooth.WidgetWindow.SelectDevices(devices, "a", Array.Empty<string>()).Select(d => d.Id));
    }
}
