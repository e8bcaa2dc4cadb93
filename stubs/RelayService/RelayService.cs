// Stands in for the Relay service, a hosted Supabase project that cannot be had here. It answers
// rest/v1/rpc/relay_public_create and rest/v1/rpc/relay_public as RelayStore calls them, keeping
// every inbox in memory, over HTTPS with a self-signed *.supabase.co certificate behind a small
// CONNECT proxy on 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Relay.Windows;

public sealed class RelayService : IAsyncDisposable
{
    private sealed class Inbox
    {
        public long Generation;
        public string Revision = Guid.NewGuid().ToString("N");
        public bool Enabled = true;
        public List<JsonObject> Items = [];
        public List<Guid> Deleted = [];

        public void Touch() => Revision = Guid.NewGuid().ToString("N");
    }

    private sealed class Device
    {
        public Guid Id = Guid.NewGuid();
        public string Name = "";
        public Inbox Inbox = new();
    }

    private readonly Dictionary<string, Device> devices = [];
    private readonly Dictionary<string, (Inbox Inbox, DateTime Expires)> invites = [];
    private readonly object gate = new();
    private readonly int pageSize;
    private readonly WebApplication app;
    private readonly TcpListener proxy;
    private readonly CancellationTokenSource stopping = new();
    private int httpsPort;

    public int ProxyPort => ((IPEndPoint)proxy.LocalEndpoint).Port;
    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// Options: --port for the CONNECT proxy (0 picks a free one), --page-size for manifest pages
    /// and --cert for the file that receives the certificate's public part.
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
        await using var service = await Start(int.Parse(Option("--port", "8899")), int.Parse(Option("--page-size", "50")));
        var certificatePath = Path.GetFullPath(Option("--cert", "relay-service.crt"));
        File.WriteAllText(certificatePath, service.Certificate.ExportCertificatePem());
        Console.WriteLine($"Relay service stand-in: proxy http://127.0.0.1:{service.ProxyPort}, certificate {certificatePath}");
        await service.app.WaitForShutdownAsync();
    }

    private RelayService(int proxyPort, int pageSize)
    {
        this.pageSize = pageSize;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=*.supabase.co", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("*.supabase.co");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Loaded again from PKCS#12 so the private key is usable by TLS on Windows as well.
        Certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate)));
        app = builder.Build();
        // Every project ref that the proxy tunnels reaches this one listener, and no apikey or
        // Authorization header is read. On Supabase, each project ref is a separate project, and
        // the API gateway refuses requests that carry no valid key.
        app.MapPost("/rest/v1/rpc/relay_public_create", async (HttpRequest http) => Create((await JsonNode.ParseAsync(http.Body))!.AsObject()));
        app.MapPost("/rest/v1/rpc/relay_public", async (HttpRequest http) => Public((await JsonNode.ParseAsync(http.Body))!.AsObject()));
        proxy = new TcpListener(IPAddress.Loopback, proxyPort);
    }

    public static async Task<RelayService> Start(int proxyPort = 0, int pageSize = 50)
    {
        var service = new RelayService(proxyPort, pageSize);
        await service.app.StartAsync();
        service.httpsPort = new Uri(service.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        service.proxy.Start();
        _ = service.AcceptTunnels();
        return service;
    }

    public async ValueTask DisposeAsync()
    {
        stopping.Cancel();
        proxy.Stop();
        await app.DisposeAsync();
        Certificate.Dispose();
    }

    /// <summary>
    /// Answers every CONNECT with a tunnel to the HTTPS listener, whatever host it names.
    /// </summary>
    private async Task AcceptTunnels()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await proxy.AcceptTcpClientAsync(stopping.Token); }
            catch { return; }
            _ = Tunnel(client);
        }
    }

    private async Task Tunnel(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = new StringBuilder();
            var one = new byte[1];
            // The client sends nothing past the request head before it is answered.
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 8192 && await stream.ReadAsync(one, stopping.Token) == 1)
                head.Append((char)one[0]);
            if (!head.ToString().StartsWith("CONNECT ", StringComparison.Ordinal))
            {
                await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), stopping.Token);
                return;
            }
            using var upstream = new TcpClient();
            await upstream.ConnectAsync(IPAddress.Loopback, httpsPort, stopping.Token);
            await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray(), stopping.Token);
            var server = upstream.GetStream();
            await Task.WhenAny(stream.CopyToAsync(server, stopping.Token), server.CopyToAsync(stream, stopping.Token));
        }
        catch { }
    }

    private static IResult Refuse(string message, int status = 400) => Results.Json(new { message }, statusCode: status);

    /// <summary>
    /// Registers the token in a new empty inbox; a known token answers its device again.
    /// </summary>
    private IResult Create(JsonObject body)
    {
        var token = (string?)body["p_token"];
        if (string.IsNullOrEmpty(token)) return Refuse("A device token is required.");
        lock (gate)
        {
            if (!devices.TryGetValue(token, out var device))
                devices[token] = device = new Device { Name = (string?)body["p_name"] ?? "" };
            return Results.Json(new { id = device.Id });
        }
    }

    private IResult Public(JsonObject envelope)
    {
        var body = envelope["p_body"] as JsonObject ?? [];
        lock (gate)
        {
            if (!devices.TryGetValue((string?)envelope["p_token"] ?? "", out var caller)) return Refuse("This device is not paired.", 401);
            var inbox = caller.Inbox;
            switch ((string?)envelope["p_rpc"])
            {
                case "relay_set_sync_enabled":
                    inbox.Enabled = (bool)body["p_enabled"]!;
                    inbox.Touch();
                    return Results.Json(inbox.Enabled);
                case "relay_manifest":
                    return Manifest(inbox, (Guid?)body["p_after"], (string?)body["p_known_revision"]);
                case "relay_put":
                    if ((long?)body["generation"] != inbox.Generation) return Refuse("This item belongs to a history that was cleared.", 409);
                    var item = body["p_item"]!.AsObject();
                    inbox.Items.RemoveAll(i => IdOf(i) == IdOf(item));
                    inbox.Items.Add((JsonObject)item.DeepClone());
                    inbox.Touch();
                    return Results.Json(true);
                case "relay_fetch_item":
                    return Results.Json(new JsonArray([.. inbox.Items.Where(i => IdOf(i) == (Guid?)body["p_id"]).Select(i => i.DeepClone())]));
                case "relay_ack":
                    var acked = inbox.Items.FirstOrDefault(i => IdOf(i) == (Guid?)body["p_id"]);
                    if (acked is null) return Refuse("No such item.", 404);
                    var receivedBy = acked["receivedBy"]!.AsArray();
                    if (!receivedBy.Any(d => (string?)d == (string?)body["p_device"])) receivedBy.Add((string?)body["p_device"]);
                    inbox.Touch();
                    return Results.Json(true);
                case "devices":
                    return Results.Json(devices.Values.Where(d => d.Inbox == inbox).Select(d => new { id = d.Id, name = d.Name, current = d == caller }));
                case "invite":
                    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    invites[code] = (inbox, DateTime.UtcNow.AddMinutes(5));
                    return Results.Json(new { code });
                case "join":
                    var given = (string?)body["p_code"] ?? "";
                    if (!invites.Remove(given, out var invite) || invite.Expires < DateTime.UtcNow) return Refuse("This pairing code is unknown or has expired.");
                    caller.Inbox = invite.Inbox;
                    invite.Inbox.Touch();
                    return Results.Json(true);
                case "delete":
                    var id = (Guid)body["p_id"]!;
                    inbox.Items.RemoveAll(i => IdOf(i) == id);
                    inbox.Deleted.Add(id);
                    inbox.Touch();
                    return Results.Json(true);
                case "clear":
                    inbox.Items.Clear();
                    inbox.Deleted.Clear();
                    inbox.Generation++;
                    inbox.Touch();
                    return Results.Json(true);
                case "disconnect":
                    var removed = devices.FirstOrDefault(pair => pair.Value.Inbox == inbox && pair.Value.Id == (Guid?)body["p_id"]).Key;
                    if (removed is null) return Refuse("No such device in this inbox.", 404);
                    devices.Remove(removed);
                    return Results.Json(true);
                case "reset":
                    foreach (var token in devices.Where(pair => pair.Value.Inbox == inbox).Select(pair => pair.Key).ToList())
                        devices.Remove(token);
                    return Results.Json(true);
                default:
                    return Refuse("Unknown call.");
            }
        }
    }

    /// <summary>
    /// Lists a page of items after the cursor, none when the caller already knows this revision.
    /// next is the last listed id while more follow, else null.
    /// </summary>
    private IResult Manifest(Inbox inbox, Guid? after, string? knownRevision)
    {
        var start = after is null ? 0 : inbox.Items.FindIndex(i => IdOf(i) == after) + 1;
        var page = knownRevision == inbox.Revision ? [] : inbox.Items.Skip(start).Take(pageSize).ToList();
        var next = page.Count > 0 && start + page.Count < inbox.Items.Count ? IdOf(page[^1]) : null;
        return Results.Json(new
        {
            next,
            generation = inbox.Generation,
            revision = inbox.Revision,
            items = page.Select(i => new { id = IdOf(i), receivedBy = i["receivedBy"]?.DeepClone() ?? new JsonArray() }),
            enabled = inbox.Enabled,
            deleted = inbox.Deleted
        });
    }

    private static Guid? IdOf(JsonObject item) => (Guid?)item["id"];
}
