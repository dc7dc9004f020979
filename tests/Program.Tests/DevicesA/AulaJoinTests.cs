using App.Aula;
using App.Aula.HidTransport;
using HidSharp;
using Program.Tests.DevicesB;
using Xunit;

namespace Program.Tests.DevicesA;

/// <summary>
/// The Aula keyboard poller and its device tracker through the session seam, and the receiver
/// stream opened on the report that the reader's protocol table names.
/// </summary>
public class AulaJoinTests
{
    private const string DeviceId = "aula-2.4g-plugin:usb:aula";

    [Fact]
    public void PollSendsQueryThenStatusAndUpsertsLevelAndChargingUnderThePluginId()
    {
        var session = KeyboardSession();
        var context = new ProviderContextDouble();

        using var poller = new BatteryPoller();
        poller.PollDevices(context, () => [new HidCandidate("usb:aula", "hid#aula", () => session)], null, CancellationToken.None);

        Assert.Equal([AulaProtocol.BuildQueryPacket(), AulaProtocol.BuildStatusPacket()], session.Sent);
        var upsert = context.Upserts[^1];
        Assert.Equal((AulaProtocol.PrimaryKeyboard.DisplayName, DeviceId, 80, true), (upsert.Name, upsert.DeviceId, upsert.Battery, upsert.IsCharging));
    }

    [Fact]
    public void ConfirmedKeyboardWhoseReadFailsIsFlaggedAndIsRemovedOnceItIsGone()
    {
        var context = new ProviderContextDouble();
        using var poller = new BatteryPoller();
        poller.PollDevices(context, () => [new HidCandidate("usb:aula", "hid#aula", KeyboardSession)], null, CancellationToken.None);

        poller.PollDevices(context, () => [new HidCandidate("usb:aula", "hid#aula", () => new SessionDouble(fails: true))], null, CancellationToken.None);
        Assert.Equal((DeviceId, -1, true), (context.Upserts[^1].DeviceId, context.Upserts[^1].Battery, context.Upserts[^1].IsSuppressed));

        poller.PollDevices(context, () => [], null, CancellationToken.None);
        Assert.Equal([DeviceId], context.Removed);
    }

    [Fact]
    public void HeadsetStreamOpensOnTheProtocolReportAndKeepsOnlyItsInputReports()
    {
        var endpoint = EndpointTable.FindEndpoint(14502, 29)!;
        // Report 0x55 carries a 64-byte request and a 7-byte reply (lengths include the id).
        var device = new HeadsetDouble(64, [0x55, 71, 3, 9, 9, 9, 9, 9, 9, 9], [0x01, 50, 3]);
        using var stream = HidDeviceStream.Open(device, endpoint, CancellationToken.None);

        Assert.Equal(65, stream.RequestLength);
        Assert.Equal(new byte[] { 0x55, 71, 3, 9, 9, 9, 9, 9 }, stream.ReceiveChunk(50));
        Assert.Empty(stream.ReceiveChunk(50)!);
        Assert.Empty(stream.ReceiveChunk(50)!);

        // A request report shorter than the protocol's 64 bytes is not opened.
        Assert.Null(HidDeviceStream.Open(new HeadsetDouble(32), endpoint, CancellationToken.None));
    }

    private static SessionDouble KeyboardSession()
    {
        byte[] model = new byte[AulaProtocol.ReportLength];
        model[0] = AulaProtocol.ReportId; model[1] = 0x05; model[2] = 0x01; model[4] = 0x0C;
        Convert.FromHexString(AulaProtocol.PrimaryKeyboard.Identity).CopyTo(model, 5);
        byte[] battery = new byte[AulaProtocol.ReportLength];
        battery[0] = AulaProtocol.ReportId; battery[1] = 0x4A; battery[2] = 0x01; battery[4] = 0x02; battery[5] = 80; battery[6] = 0x10;
        return new SessionDouble(false, model, battery);
    }

    private sealed class SessionDouble(bool fails, params byte[][] replies) : IRequestSession
    {
        public readonly List<byte[]> Sent = new();
        private readonly Queue<byte[]> _replies = new(replies);
        public void Open() { }
        public void Send(byte[] data)
        {
            if (fails) throw new IOException("unplugged");
            Sent.Add(data);
        }
        public byte[]? Receive(int length, CancellationToken cancellationToken) => _replies.TryDequeue(out byte[]? reply) ? reply : null;
        public void Dispose() { }
    }

    /// <summary>A vendor collection (page 0xFF90, usage 1) with output report 0x55 and a 7-byte input report 0x55.</summary>
    private sealed class HeadsetDouble(byte outputBytes, params byte[][] replies) : HidDevice
    {
        public readonly Queue<byte[]> Replies = new(replies);
        public override string DevicePath => "hid#vid_38a6&pid_001d";
        public override int VendorID => 14502;
        public override int ProductID => 29;
        public override int ReleaseNumberBcd => 0;
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => "double";
        public override byte[] GetRawReportDescriptor() =>
        [
            0x06, 0x90, 0xFF, 0x09, 0x01, 0xA1, 0x01, 0x85, 0x55, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08,
            0x09, 0x01, 0x95, outputBytes, 0x91, 0x02, 0x09, 0x01, 0x95, 0x07, 0x81, 0x02, 0xC0,
        ];
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new StreamDouble(this);
    }

    private sealed class StreamDouble(HeadsetDouble device) : HidStream(device)
    {
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!device.Replies.TryDequeue(out byte[]? reply)) throw new TimeoutException();
            reply.CopyTo(buffer, offset);
            return reply.Length;
        }
    }
}
