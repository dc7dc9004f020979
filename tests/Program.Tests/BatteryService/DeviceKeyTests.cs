using EasyBluetooth.Services;
using HidSharp;
using UsbCapture;
using Xunit;

namespace Program.Tests.BatteryService;

public class DeviceKeyTests
{
    private sealed class FakeHid(string path) : HidDevice
    {
        public override string DevicePath => path;
        public override int VendorID => 0x046D;
        public override int ProductID => 0xC539;
        public override int ReleaseNumberBcd => 0;
        public override int GetMaxInputReportLength() => 20;
        public override int GetMaxOutputReportLength() => 20;
        public override int GetMaxFeatureReportLength() => 20;
        public override string GetFileSystemName() => path;
        public override string GetFriendlyName() => "fake";
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => throw new NotSupportedException();
    }

    private const string UsbCol1 = @"\\?\hid#vid_046d&pid_c539&mi_01&col01#8&2c7a3b5&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string UsbCol2 = @"\\?\hid#vid_046d&pid_c539&mi_01&col02#8&2c7a3b5&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string ClassicBt = @"\\?\hid#{00001124-0000-1000-8000-00805f9b34fb}_vid&0002046d_pid&b01a&col01#9&2c0c8c8b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string Ble = @"\\?\hid#{00001812-0000-1000-8000-00805f9b34fb}_dev_vid&02046d_pid&b023_rev&0005_f1e2d3c4b5a6&col01#a&1b2c3d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

    [Fact]
    public void ProvidersTakeUsbInterfacesAndLeaveBluetoothOnesToTheBluetoothProviders()
    {
        Assert.True(DeviceScanner.IsUsbDevice(new FakeHid(UsbCol1)));
        Assert.False(DeviceScanner.IsUsbDevice(new FakeHid(ClassicBt)));
        Assert.False(DeviceScanner.IsUsbDevice(new FakeHid(Ble)));
    }

    [Fact]
    public void PhysicalKeyIsTheContainerIdOrElseSharedByTheCollectionsOfOneInterface()
    {
        var container = Guid.NewGuid();
        var containers = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase)
        {
            [UsbCol1.ToUpperInvariant()] = container,
            [UsbCol2] = new Guid("00000000-0000-0000-ffff-ffffffffffff"),
        };

        Assert.Equal(container.ToString("D"), DeviceScanner.ResolveDeviceKey(new FakeHid(UsbCol1), containers));
        var fallback = DeviceScanner.ResolveDeviceKey(new FakeHid(UsbCol2), containers);
        Assert.Equal(DeviceScanner.ResolveDeviceKey(new FakeHid(UsbCol1), null), fallback);
        Assert.NotEqual(fallback, DeviceScanner.ResolveDeviceKey(new FakeHid(ClassicBt), null));
    }

    [Fact]
    public void BareAddressesAndUnknownIdsAreNoDeviceIds()
    {
        Assert.True(DeviceIdentity.IsPlaceholderDeviceId("AA:BB:CC:DD:EE:FF"));
        Assert.True(DeviceIdentity.IsPlaceholderDeviceId("aabbccddeeff"));
        Assert.True(DeviceIdentity.IsUnknown(" unknown "));
        Assert.True(DeviceIdentity.IsUnknown(null));
        Assert.False(DeviceIdentity.IsPlaceholderDeviceId("BT_AABBCCDDEEFF"));
        Assert.False(DeviceIdentity.IsPlaceholderDeviceId(@"BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_LOCALMFG&0002\7&1&AABBCCDDEEFF_C00000000"));
    }

    [Fact]
    public void RegistryClaimsTheRegisteredBluetoothDeviceAndNoOtherOne()
    {
        static string Instance(string address) => $@"BTHENUM\{{0000111e-0000-1000-8000-00805f9b34fb}}_LOCALMFG&0002\7&1&{address}_C00000000";
        var registry = new DeviceRegistry();
        Assert.True(registry.Register("ikf", EasyBluetooth.Models.DeviceSource.Ikf, "ikf-1", [Instance("AABBCCDDEEFF")]));
        Assert.True(registry.Contains(Instance("AABBCCDDEEFF")));
        Assert.False(registry.Contains(Instance("112233445566")));
    }
}
