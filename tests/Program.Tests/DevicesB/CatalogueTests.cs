/*
 * Checks device catalogues and reply decoders of several vendors. It covers registry lookups by
 * vendor and product id, id aliasing, allow-lists, name and identity matching, and the byte
 * layouts of status and model replies. Most checks pair a hit with a miss, so a lookup that
 * matched too broadly would fail.
 */
using Xunit;

namespace Program.Tests.DevicesB;

public class CatalogueTests
{
    [Fact]
    public void AtkRegistryResolvesWiredAndReceiverIds()
    {
        // A wired id resolves with no receiver. A receiver id carries its receiver entry and the
        // same device object that FindDevice returns. An unknown pair gives null.
        var wired = DeviceCatalog.DeviceRegistry.FindMatch(0x320F, 0x5088);
        Assert.Equal(DeviceCatalog.DeviceRegistry.MatchKind.Device2, wired!.Value.Kind);
        Assert.Null(wired.Value.Receiver);

        var receiver = DeviceCatalog.DeviceRegistry.FindMatch(0x373B, 0x11DC);
        Assert.Equal(DeviceCatalog.DeviceRegistry.MatchKind.Receiver2, receiver!.Value.Kind);
        Assert.Equal((ushort)0x11DC, receiver.Value.Receiver.ProductId);
        Assert.Same(receiver.Value.Device, DeviceCatalog.DeviceRegistry.FindDevice(0x373B, 0x11DC));

        Assert.Null(DeviceCatalog.DeviceRegistry.FindMatch(0x1234, 0x5678));
        Assert.Contains((ushort)0x3151, DeviceCatalog.DeviceRegistry.GetVendorIds());
        Assert.All(DeviceCatalog.DeviceRegistry.GetDevices(), device => Assert.NotNull(device.Receivers));
    }

    [Fact]
    public void JsonReplyStartingAfterAnUnfinishedOneIsReadFromItsFirstCarrier()
    {
        // Builds one 21-byte carrier: report id 0x02, two 0xEE marks, the part index and part
        // count at bytes 3 and 4, ASCII JSON from byte 5, and two 0xEF marks at the end.
        static byte[] Carrier(int index, int count, string json)
        {
            byte[] report = new byte[21];
            report[0] = 0x02; report[1] = report[2] = 0xEE; report[3] = (byte)index; report[4] = (byte)count;
            System.Text.Encoding.ASCII.GetBytes(json).CopyTo(report, 5);
            report[19] = report[20] = 0xEF;
            return report;
        }

        var parser = new DeviceCatalog.ProtocolParser();
        // The first carrier announces two parts and stays unfinished. The next one starts a new
        // one-part reply at index 0, and the parser returns only that reply.
        Assert.False(parser.TryParseValues(Carrier(0, 2, "{\"Power5\":40,"), 4, out _));
        Assert.True(parser.TryParseValues(Carrier(0, 1, "{\"Power5\":57}"), 4, out var values));
        Assert.Equal(57, values["Power5"]);
    }

    [Fact]
    public void AtkAliasedWiredIdFoldsIntoCanonical()
    {
        Assert.True(DeviceCatalog.DeviceRegistry.TryResolveWiredPid(0x373B, 0x11A6, out ushort pid));
        Assert.Equal((ushort)0x11A7, pid);
        // An unknown id is refused but passed through unchanged in the out value.
        Assert.False(DeviceCatalog.DeviceRegistry.TryResolveWiredPid(0x373B, 0x1234, out pid));
        Assert.Equal((ushort)0x1234, pid);
    }

    [Fact]
    public void CorsairReceiverAdmitsOnlyListedStandardDevicesOfItsVendor()
    {
        // Under 2630, product 2621 is allowed and 2603 is not. Product 17228 is found only when
        // 11925 is also given.
        Assert.True(Devices2.DeviceCatalog2.IsAllowedProduct(2630, 2621));
        Assert.False(Devices2.DeviceCatalog2.IsAllowedProduct(2630, 2603));
        Assert.Null(Devices2.DeviceCatalog2.FindDevice(17228));
        Assert.NotNull(Devices2.DeviceCatalog2.FindDevice(17228, 11925));
        Assert.Equal(Devices2.DeviceFamilies.Standard, Devices2.DeviceCatalog2.GetFamily(1));
        Assert.Equal(Devices2.DeviceCatalog2.Names.Length, Devices2.DeviceCatalog2.Names.Distinct().Count());
    }

    [Fact]
    public void SteelSeriesReplyDecodesByLayout()
    {
        var kp = DeviceProtocol.AccessoryCatalog.Accessories.First(spec => spec.Pid == 8809);
        byte[] reply = new byte[kp.Length];
        // Byte 1 must echo the accessory's command. In this layout byte 4 gives the percent and
        // byte 5 the charging flag.
        reply[1] = kp.Command;
        reply[2] = 3;
        reply[4] = 80;
        reply[5] = 1;
        Assert.True(DeviceProtocol.AccessoryCatalog.TryParse(kp, reply, out var state));
        Assert.Equal((80, true), (state.Percent, state.Charging));

        var stepped = DeviceProtocol.AccessoryCatalog.Accessories.First(spec => spec.Pid == 4850);
        reply[1] = stepped.Command;
        reply[3] = 3;
        reply[4] = 0;
        Assert.True(DeviceProtocol.AccessoryCatalog.TryParse(stepped, reply, out state));
        // The stepped layout turns these bytes into 75 percent, not charging. A 4 in byte 4, or a
        // zero command byte, is refused.
        Assert.Equal((75, false), (state.Percent, state.Charging));

        reply[4] = 4;
        Assert.False(DeviceProtocol.AccessoryCatalog.TryParse(stepped, reply, out _));
        reply[1] = 0;
        Assert.False(DeviceProtocol.AccessoryCatalog.TryParse(kp, reply, out _));
    }

    [Fact]
    public void GanssModelResolvesByIdsExactNameAndHardwareIds()
    {
        var model = Devices.DeviceLookup.KnownDevices.First(profile => profile.Manufacturer is not null);
        // A name padded with spaces still matches. An extra character, or a vendor id above 16
        // bits, finds nothing.
        Assert.Contains(model, Devices.DeviceLookup.FindDevices(model.VendorId, model.ProductId, " " + model.ProductName + " "));
        Assert.Empty(Devices.DeviceLookup.FindDevices(model.VendorId + 0x10000, model.ProductId, model.ProductName));
        Assert.Empty(Devices.DeviceLookup.FindDevices(model.VendorId, model.ProductId, model.ProductName + "x"));
        Assert.Same(model, Devices.DeviceLookup.MatchIdentity(model, model.Manufacturer, model.Product));
        // Identity matching needs both the manufacturer and the product string, so a null product
        // gives null.
        Assert.Null(Devices.DeviceLookup.MatchIdentity(model, model.Manufacturer, null));
    }

    [Fact]
    public void ValkyrieStatusAndModelRepliesParseAfterReportId()
    {
        byte[] feature = new byte[65];
        // The status payload starts after the report-id byte at index 0. Setting byte 7 to 4 makes
        // it refused.
        new byte[] { 1, 80, 64, 0, 1, 1, 3, 0, 0 }.CopyTo(feature, 1);
        Assert.True(DeviceProtocol.DeviceMapping.TryParseStatus(DeviceProtocol.DeviceMapping.AsPayloadSpan(feature), out var status));
        Assert.Equal((true, false, 80, true), (status.IsAvailableFor(true), status.IsAvailableFor(false), status.BatteryFor(true), status.CanRead));
        feature[7] = 4;
        Assert.False(DeviceProtocol.DeviceMapping.TryParseStatus(DeviceProtocol.DeviceMapping.AsPayloadSpan(feature), out _));

        byte[] model = { 0x8F, 0x48, 0x05, 0, 0 };
        // Model bytes 0x48 and 0x05 read low byte first give 0x0548 = 1352. With the flag set to
        // true the same bytes match nothing.
        Assert.True(DeviceProtocol.DeviceMapping.TryFindKnownDevice(model, false, out var receiver));
        Assert.Equal(1352u, receiver.Id);
        Assert.False(DeviceProtocol.DeviceMapping.TryFindKnownDevice(model, true, out _));
    }
}
