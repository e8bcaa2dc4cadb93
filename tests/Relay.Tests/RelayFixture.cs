using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace Relay.Windows;

/// <summary>
/// Points RelayStore's folder at a temporary one, starts the service stand-in, trusts its
/// certificate for the run and sends every request through its proxy, then initializes the store
/// as App does.
/// </summary>
public sealed class RelayFixture : IAsyncLifetime
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "relay-tests-" + Guid.NewGuid().ToString("N"));
    private RelayService service = null!;
    private X509Certificate2 trusted = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        service = await RelayService.Start(pageSize: 2);
        trusted = X509CertificateLoader.LoadCertificate(service.Certificate.RawData);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(trusted);
        }
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{service.ProxyPort}");
        RelayStore.Initialize();
    }

    public async Task DisposeAsync()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(trusted);
        }
        await service.DisposeAsync();
        Directory.Delete(folder, true);
    }
}

[CollectionDefinition("Relay")]
public sealed class RelayCollection : ICollectionFixture<RelayFixture>;

/// <summary>
/// Another device, played by plain calls to the stand-in through the same proxy.
/// </summary>
public sealed class OtherDevice
{
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("https://phone-ref.supabase.co/rest/v1/rpc/") };
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static async Task<OtherDevice> Create()
    {
        var device = new OtherDevice();
        (await Http.PostAsJsonAsync("relay_public_create", new { p_token = device.Token, p_name = "Phone" })).EnsureSuccessStatusCode();
        return device;
    }

    public async Task<JsonElement> Call(string rpc, object body, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Http.PostAsJsonAsync("relay_public", new { p_token = Token, p_rpc = rpc, p_body = body });
        Assert.Equal(expected, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<JsonElement> Manifest() => Call("relay_manifest", new { p_after = (Guid?)null, p_known_revision = (string?)null });

    public Task<JsonElement> Put(string text, long generation = 0) =>
        Call("relay_put", new { p_item = new RelayItem { text = text, device = "Phone" }, generation });

    /// <summary>
    /// Joins this device's inbox with a code from RelayStore.Invite.
    /// </summary>
    public async Task Join() => await Call("join", new { p_code = await RelayStore.Invite() });
}
