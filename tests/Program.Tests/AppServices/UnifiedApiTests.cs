/*
 * Tests the unified API: the snapshot builder that turns the view model's devices into the status
 * payload, the HTTP server that serves it, the settings window's reachability probe, and the Game
 * Bar named-pipe handler. Every test writes static AppSettings. The fields capture those settings
 * when the class is created, and Dispose writes them back along with a non-VIP status. The named
 * collection keeps these tests from running in parallel with others in that collection. Server
 * tests take a free loopback port and call ApplyConfiguration to start listening, then query the
 * server with HttpClient.
 */
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Controls;
using Core;
using EasyBluetooth.Models;
using EasyBluetooth.ViewModels;
using EasyBluetooth.Views;
using Localization;
using Localization2;
using UsbCapture;
using Xunit;

namespace Program.Tests.AppServices;

[Collection("App service state")]
public class UnifiedApiTests : IDisposable
{
    private readonly string _selection = AppSettings.ExportDeviceSelectionJson;
    private readonly string _order = AppSettings.DeviceOrderJson;
    private readonly bool _enabled = AppSettings.UnifiedApiEnabled;
    private readonly int _port = AppSettings.UnifiedApiPort;
    private readonly bool _authEnabled = AppSettings.UnifiedApiAuthEnabled;
    private readonly string _token = AppSettings.UnifiedApiToken;
    private readonly string _bindMode = AppSettings.UnifiedApiBindMode;
    /// <summary>
    /// Created without running its constructor, so no entitlement snapshot exists until a test
    /// calls ApplySnapshot.
    /// </summary>
    private readonly AddonEntitlementService _addon =
        (AddonEntitlementService)RuntimeHelpers.GetUninitializedObject(typeof(AddonEntitlementService));

    public UnifiedApiTests()
    {
        // Automatic selection in the devices' own order.
        AppSettings.DeviceOrderJson = "[]";
        ExportSelectionStore.Save(false, []);
    }

    public void Dispose()
    {
        AppSettings.ExportDeviceSelectionJson = _selection;
        AppSettings.DeviceOrderJson = _order;
        AppSettings.UnifiedApiEnabled = _enabled;
        AppSettings.UnifiedApiPort = _port;
        AppSettings.UnifiedApiAuthEnabled = _authEnabled;
        AppSettings.UnifiedApiToken = _token;
        AppSettings.UnifiedApiBindMode = _bindMode;
        AuthService.SetVipStatus(false, null);
    }

    // The view model's constructor needs the running WinUI App; the builder only reads its
    // Devices, and with no main window (App.MainWindow is null here) it reads them on this thread.
    // The add-on service starts unpaid, as App's does until the entitlement chain reports.
    private UnifiedApiSnapshotBuilder Builder(params DeviceModel[] devices)
    {
        var viewModel = (MainWindowViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainWindowViewModel));
        viewModel.Devices = new ObservableCollection<DeviceModel>(devices);
        var policies = new DeviceRegistry2();
        // This manifest ties the Logitech source to a 2.4G plugin. That is why the Logitech
        // dongle's battery is withheld until the add-on is owned.
        policies.AddDevice(new PluginManifest { Id = "test.dongle", DeviceSource = DeviceSource.Logitech, Is24GPlugin = true });
        return new UnifiedApiSnapshotBuilder(viewModel, _addon, policies);
    }

    /// <summary>
    /// Mirrors the id the payload exposes: the SHA-256 of the UTF-8 device id, hex-encoded, keeping
    /// the first 12 characters in lower case.
    /// </summary>
    private static string ExternalId(string deviceId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)))[..12].ToLowerInvariant();

    [Fact]
    public void PayloadCarriesTheExportedDevicesAndHoldsBackAddonBatteriesUntilPurchased()
    {
        // VIP status lifts the one-device limit, so both real devices are exported.
        AuthService.SetVipStatus(true, DateTime.Now.AddDays(30));
        var builder = Builder(
            new DeviceModel { Name = "Mouse", CustomName = "Desk mouse", DeviceId = "BT-1", Source = DeviceSource.Ble, BatteryLevel = 130, ChargingState = ChargingState.Charging },
            new DeviceModel { Name = "Dongle", DeviceId = "RCV-1", Source = DeviceSource.Logitech, BatteryLevel = 60 },
            new DeviceModel { Name = "Pairing", DeviceId = "BT-2", IsPlaceholder = true, BatteryLevel = 50 });

        // The placeholder device is left out. The mouse's level of 130 is capped at 100, its
        // custom name travels as RenamedName, and its charging state becomes true.
        UnifiedApiStatusPayload payload = builder.BuildStatusPayload(1);
        Assert.Equal(1, payload.SchemaVersion);
        Assert.Equal(["Mouse", "Dongle"], payload.Devices.Select(d => d.Name));
        UnifiedApiDeviceSnapshot mouse = payload.Devices[0], dongle = payload.Devices[1];
        Assert.Equal((ExternalId("BT-1"), "Desk mouse", "ble", 100, true), (mouse.Id, mouse.RenamedName, mouse.Source, mouse.Battery, mouse.IsCharging));
        Assert.Equal(StringResources.ConnectionStatus_Connected, mouse.Status);
        // While the add-on is not owned, the dongle's level is null rather than 60, and the dongle
        // reports as disconnected.
        Assert.Null(dongle.Battery);
        Assert.Equal(StringResources.ConnectionStatus_Disconnected, dongle.Status);

        _addon.ApplySnapshot(EntitlementState.ForChannel(BatteryState.Low) with { Addon24GOwned = true });
        // Once the snapshot marks the 2.4G add-on as owned, the next payload carries the dongle's
        // 60.
        Assert.Equal(60, builder.BuildStatusPayload(1).Devices[1].Battery);

        // The free tier exports only the first device.
        AuthService.SetVipStatus(false, null);
        Assert.Equal(["Mouse"], builder.BuildStatusPayload(1).Devices.Select(d => d.Name));
        // GetDevices applies the same free-tier limit as the payload.
        Assert.Equal(["Mouse"], builder.GetDevices().Select(d => d.Name));
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused port. The listener is then stopped so the
        // server can bind that number itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<HttpStatusCode> GetStatusAsync(HttpClient http, string path, string? authorization = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (authorization != null)
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    [Fact]
    public async Task ServerAnswersThePayloadOverLoopbackAndRefusesAWrongToken()
    {
        int port = FreePort();
        AppSettings.UnifiedApiPort = port;
        AppSettings.UnifiedApiAuthEnabled = false;
        AppSettings.UnifiedApiEnabled = true;
        using var server = new UnifiedApiServer(Builder(new DeviceModel { Name = "Mouse", DeviceId = "BT-1", Source = DeviceSource.Ble, BatteryLevel = 80 }));
        server.ApplyConfiguration();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        using (JsonDocument reply = JsonDocument.Parse(await http.GetStringAsync("/api/v1")))
        {
            // Replies wrap the payload in an envelope with a numeric code, and the payload sits
            // under data.
            Assert.Equal(200, reply.RootElement.GetProperty("code").GetInt32());
            JsonElement device = reply.RootElement.GetProperty("data").GetProperty("devices")[0];
            Assert.Equal(("Mouse", 80), (device.GetProperty("name").GetString(), device.GetProperty("battery").GetInt32()));
        }
        // The probe path answers 204 with no body, while an unknown API version gets 404.
        Assert.Equal(HttpStatusCode.NoContent, await GetStatusAsync(http, "/__easybluetooth_probe"));
        Assert.Equal(HttpStatusCode.NotFound, await GetStatusAsync(http, "/api/v2"));

        // The whole header must equal the trimmed token; a blank token refuses every request.
        AppSettings.UnifiedApiAuthEnabled = true;
        // The auth settings change here without another ApplyConfiguration, yet the following
        // requests obey them, so the server reads them per request.
        AppSettings.UnifiedApiToken = " secret ";
        Assert.Equal(HttpStatusCode.Unauthorized, await GetStatusAsync(http, "/api/v1", "Bearer secret"));
        Assert.Equal(HttpStatusCode.Unauthorized, await GetStatusAsync(http, "/api/v1"));
        Assert.Equal(HttpStatusCode.OK, await GetStatusAsync(http, "/api/v1", "secret"));
        AppSettings.UnifiedApiToken = "";
        // With a blank token, even an empty header is answered 503 rather than 401.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, await GetStatusAsync(http, "/api/v1", ""));

        AppSettings.UnifiedApiEnabled = false;
        server.ApplyConfiguration();
        // Disabling and re-applying stops the listener. The connection itself then fails, so
        // HttpClient throws instead of returning a status.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("/api/v1"));
    }

    [Fact]
    public async Task LanBindServesAClientOnAnotherAddressOfThisMachine()
    {
        // Takes the first IPv4, non-loopback address of an interface that is up; First throws if
        // the machine has none.
        IPAddress lanAddress = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .First(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        int port = FreePort();
        AppSettings.UnifiedApiPort = port;
        AppSettings.UnifiedApiAuthEnabled = false;
        AppSettings.UnifiedApiEnabled = true;
        // The LAN mode is the one value the setting keeps besides its localhost default.
        AppSettings.UnifiedApiBindMode = StringTable.Im();
        using var server = new UnifiedApiServer(Builder(new DeviceModel { Name = "Mouse", DeviceId = "BT-1", Source = DeviceSource.Ble, BatteryLevel = 80 }));
        server.ApplyConfiguration();
        using var http = new HttpClient { BaseAddress = new Uri($"http://{lanAddress}:{port}") };

        Assert.Equal(HttpStatusCode.OK, await GetStatusAsync(http, "/api/v1"));
    }

    [Fact]
    public async Task SettingsWindowsReachabilityTestAsksTheAddressAndHeaderTheServerServes()
    {
        int port = FreePort();
        AppSettings.UnifiedApiPort = port;
        AppSettings.UnifiedApiAuthEnabled = true;
        AppSettings.UnifiedApiToken = "secret";
        AppSettings.UnifiedApiEnabled = true;
        using var server = new UnifiedApiServer(Builder(new DeviceModel { Name = "Mouse", DeviceId = "BT-1", Source = DeviceSource.Ble, BatteryLevel = 80 }));
        server.ApplyConfiguration();
        // The probe client is built while the token is "secret". After the token changes to
        // "other", the same client is refused, so it keeps the header it was created with.
        using var http = UnifiedApiSettingsWindow.CreateProbeClient();
        string address = UnifiedApiSettingsWindow.ApiUrl("127.0.0.1", port);

        using (HttpResponseMessage response = await http.GetAsync(address))
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using JsonDocument reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Mouse", reply.RootElement.GetProperty("data").GetProperty("devices")[0].GetProperty("name").GetString());
        }
        AppSettings.UnifiedApiToken = "other";
        using (HttpResponseMessage response = await http.GetAsync(address))
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    // The host's own pipe carries Windows access rules; here one connection of a plain pipe is
    // handed to the handler that each accepted Game Bar connection runs through.
    private static async Task<JsonElement> AskGameBarAsync(GameBarPipeHost host, string line)
    {
        // A unique pipe name keeps runs from colliding. Both ends connect together because
        // WaitForConnectionAsync does not complete until the client connects.
        string name = "gamebar-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());
        // HandleClientAsync is private, so it is reached by reflection and given the server end of
        // the pipe, with the remaining arguments fixed.
        var handle = typeof(GameBarPipeHost).GetMethod("HandleClientAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var handled = (Task)handle.Invoke(host, [server, name, 1, 1L, CancellationToken.None])!;
        // The request is one line ending in a newline, and the handler's reply is read back as one
        // line.
        await client.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
        string? reply = await new StreamReader(client).ReadLineAsync();
        // Awaiting the handler makes sure it has finished before the pipe streams are disposed.
        await handled;
        // Clone gives an element that no longer depends on the JsonDocument parsed here.
        return JsonDocument.Parse(reply!).RootElement.Clone();
    }

    [Fact]
    public async Task GameBarRequestLineIsAnsweredWithThePayloadAndAnyOtherRequestIsRefused()
    {
        // The pipe answers the request only while the unified API setting is on; with it off, the
        // same request gets 503.
        AppSettings.UnifiedApiEnabled = true;
        using var host = new GameBarPipeHost(Builder(new DeviceModel { Name = "Mouse", DeviceId = "BT-1", Source = DeviceSource.Ble, BatteryLevel = 80 }));
        const string request = "{\"type\":\"easybluetooth.gamebar_widget_state.request\",\"schemaVersion\":1}";

        JsonElement reply = await AskGameBarAsync(host, request);
        Assert.Equal(200, reply.GetProperty("code").GetInt32());
        JsonElement device = reply.GetProperty("data").GetProperty("devices")[0];
        Assert.Equal(("Mouse", 80), (device.GetProperty("name").GetString(), device.GetProperty("battery").GetInt32()));

        // The type string is compared case-sensitively, so changing the case of one letter yields
        // 400, as does text that is not JSON.
        Assert.Equal(400, (await AskGameBarAsync(host, request.Replace("request", "Request"))).GetProperty("code").GetInt32());
        Assert.Equal(400, (await AskGameBarAsync(host, "not json")).GetProperty("code").GetInt32());
        AppSettings.UnifiedApiEnabled = false;
        Assert.Equal(503, (await AskGameBarAsync(host, request)).GetProperty("code").GetInt32());
    }
}
