/*
 * Drives the static RelayStore end to end against the relay service. OtherDevice acts as a second
 * client calling the same RPCs directly, so assertions can check both this device's local state
 * and what the service holds. Every test begins with Fresh or FreshPaired, so no inbox, item or
 * token carries over from an earlier test. Synced turns the sync pass that Add starts on its own
 * into a point the test can await, while tests needing a pass without an Add call SyncAsync
 * themselves. Held reads back the stored items by listing the manifest and fetching each listed
 * id.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;

namespace Relay.Windows;

/// <summary>
/// RelayStore is static, so every test runs in one collection and starts from a reset device.
/// </summary>
[Collection("Relay")]
public sealed class RelayStoreTests
{
    private static async Task Fresh()
    {
        await RelayStore.Devices();
        await RelayStore.Reset();
    }

    /// <summary>
    /// A reset device with a phone that has joined its inbox.
    /// </summary>
    private static async Task<OtherDevice> FreshPaired()
    {
        await Fresh();
        var phone = await OtherDevice.Create();
        await phone.Join();
        return phone;
    }

    /// <summary>
    /// Add starts its own sync pass; this waits for the Changed that the pass raises when it ends.
    /// </summary>
    private static async Task Synced(Action add)
    {
        var done = new TaskCompletionSource();
        Action ended = () => done.TrySetResult();
        // The handler is subscribed before add runs, so a pass that ends quickly cannot raise
        // Changed unseen. TrySetResult also tolerates further Changed events after the first.
        RelayStore.Changed += ended;
        try
        {
            add();
            // If no pass ends within 30 seconds, WaitAsync throws TimeoutException and the test
            // fails. The finally block still unsubscribes, so later tests are not signalled by
            // this handler.
            await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { RelayStore.Changed -= ended; }
    }

    private static async Task<List<RelayItem>> Held(OtherDevice device)
    {
        var held = new List<RelayItem>();
        foreach (var entry in (await device.Manifest()).GetProperty("items").EnumerateArray())
            held.AddRange((await device.Call("relay_fetch_item", new { p_id = entry.GetProperty("id").GetGuid() })).Deserialize<List<RelayItem>>()!);
        return held;
    }

    private static string WriteConnection(string url, string key, string token)
    {
        // XDG_DATA_HOME has to be set for the test run; if it is null, Path.Combine throws
        // ArgumentNullException.
        var path = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, "connection.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new RelayConfig { url = url, publishableKey = key, token = token }));
        return path;
    }

    [Fact]
    public async Task SendUploadsTextAndImage()
    {
        var phone = await FreshPaired();
        // The phone's copy is checked only through its Base64 form, so the exact byte values do
        // not matter.
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        // One pass each: a pass started by the first Add may already have listed its uploads.
        await Synced(() => RelayStore.Add("hello", null));
        await Synced(() => RelayStore.Add(null, image));

        Assert.Equal(2, RelayStore.Items.Count);
        Assert.All(RelayStore.Items, item => Assert.True(item.uploaded));
        var held = await Held(phone);
        Assert.Contains(held, item => item.text == "hello");
        Assert.Contains(held, item => item.image == Convert.ToBase64String(image));
    }

    [Fact]
    public async Task ReceiveFetchesAndAcknowledgesNewItems()
    {
        var phone = await FreshPaired();
        await phone.Put("first");
        await RelayStore.SyncAsync();
        // The second pass knows the first one's revision and must still see the change.
        await phone.Put("second");
        await RelayStore.SyncAsync();

        // Ordering the texts makes the assertion independent of the order in which items were
        // downloaded.
        Assert.Equal(["first", "second"], RelayStore.Items.Select(i => i.text).Order());
        // The service appends each acknowledging device name to receivedBy, so every held item
        // must carry "Windows" once this device has acknowledged it.
        Assert.All(await Held(phone), item => Assert.Contains("Windows", item.receivedBy));
    }

    [Fact]
    public async Task ServerSwitchFollowsTheSharedState()
    {
        var phone = await FreshPaired();
        await phone.Call("relay_set_sync_enabled", new { p_enabled = false });
        await RelayStore.SyncAsync();
        Assert.False(RelayStore.SyncEnabled);

        RelayStore.ToggleSync();
        // The toggle stays pending locally until a sync pass pushes it, which is why pending is
        // true here and false after the next pass.
        Assert.True(RelayStore.SyncControlPending);
        await RelayStore.SyncAsync();
        Assert.True((await phone.Manifest()).GetProperty("enabled").GetBoolean());
        Assert.False(RelayStore.SyncControlPending);

        RelayStore.ToggleSync();
        await RelayStore.SyncAsync();
        Assert.False((await phone.Manifest()).GetProperty("enabled").GetBoolean());
        Assert.False(RelayStore.SyncEnabled);
    }

    [Fact]
    public async Task PairingInvitesJoinsAndDisconnects()
    {
        var phone = await FreshPaired();
        var devices = await RelayStore.Devices();
        Assert.Equal(2, devices.Count);
        Assert.Equal("Phone", Assert.Single(devices, d => !d.current).name);

        var tablet = await OtherDevice.Create();
        await tablet.Put("from tablet");
        // Joining moves this device's token into the tablet's inbox. The tablet's existing item
        // then shows up without a separate SyncAsync, while the phone stays behind in the old
        // inbox.
        await RelayStore.Join((await tablet.Call("invite", new { })).GetProperty("code").GetString()!);
        Assert.Equal("from tablet", Assert.Single(RelayStore.Items).text);

        var token = RelayStore.Config.token;
        // Disconnecting itself removes this device's token from the inbox. RelayStore then holds a
        // new token and no items, leaving the tablet alone in its inbox.
        await RelayStore.Disconnect((await RelayStore.Devices()).Single(d => d.current));
        Assert.NotEqual(token, RelayStore.Config.token);
        Assert.Empty(RelayStore.Items);
        Assert.Single((await tablet.Call("devices", new { })).EnumerateArray());
    }

    [Fact]
    public async Task DeleteRemovesTheItemEverywhere()
    {
        var phone = await FreshPaired();
        await Synced(() => RelayStore.Add("secret", null));
        var id = RelayStore.Items[0].id;
        await RelayStore.Delete(id);

        Assert.Empty(RelayStore.Items);
        var manifest = await phone.Manifest();
        // The service drops the item from its list and records the id under deleted, so other
        // devices can remove their copies.
        Assert.Contains(id, manifest.GetProperty("deleted").EnumerateArray().Select(e => e.GetGuid()));
        Assert.Empty(manifest.GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task ClearStartsANewGenerationAndResetStartsAnew()
    {
        var phone = await FreshPaired();
        await Synced(() => RelayStore.Add("old", null));
        // Clear raises the inbox generation on the service. relay_put refuses with 409 any item
        // whose generation differs, so the later upload only succeeds if it carries the new one.
        await RelayStore.Clear();
        Assert.Empty(RelayStore.Items);

        // Uploads after the clear carry the new generation, which the service accepts.
        await Synced(() => RelayStore.Add("new", null));
        Assert.True(RelayStore.Items[0].uploaded);
        Assert.Equal("new", Assert.Single(await Held(phone)).text);

        var token = RelayStore.Config.token;
        await RelayStore.Reset();
        Assert.NotEqual(token, RelayStore.Config.token);
        Assert.Empty(RelayStore.Items);
        // Reset removes every token in the inbox, including the phone's, so the phone's next call
        // gets 401.
        await phone.Call("devices", new { }, HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task ImportConfigUsesAValidFileAndRefusesOthers()
    {
        await Fresh();
        var config = RelayStore.Config;
        // Three files are each refused: an http URL, a five-character key and a five-character
        // token. Assert.Same checks that the very same Config instance is kept after each refusal.
        foreach (var (url, key, token) in new[]
        {
            ("http://bad-ref.supabase.co/", new string('k', 30), new string('a', 64)),
            ("https://bad-ref.supabase.co/", "short", new string('a', 64)),
            ("https://bad-ref.supabase.co/", new string('k', 30), "short")
        })
        {
            Assert.False(RelayStore.ImportConfig(WriteConnection(url, key, token)));
            Assert.Same(config, RelayStore.Config);
        }

        var phone = await OtherDevice.Create();
        await phone.Put("from phone");
        // Importing the phone's token puts this device into the phone's inbox. The proxy tunnels
        // every host to the same service, so the different project ref still connects.
        Assert.True(RelayStore.ImportConfig(WriteConnection("https://other-ref.supabase.co/", new string('k', 30), phone.Token)));
        await RelayStore.SyncAsync();
        Assert.Equal("https://other-ref.supabase.co/", RelayStore.Config.url);
        Assert.Equal("from phone", Assert.Single(RelayStore.Items).text);
    }

    [Fact]
    public async Task DisconnectedDeviceNeedsPairingAndAWrongCodeIsRefused()
    {
        await Fresh();
        // The imported token is registered on first use, so the phone can join its inbox.
        Assert.True(RelayStore.ImportConfig(WriteConnection("https://other-ref.supabase.co/", new string('k', 30), new string('f', 64))));
        var phone = await OtherDevice.Create();
        await phone.Join();
        // The phone removes this device's token from the shared inbox, so the next pass is refused
        // as unpaired.
        await phone.Call("disconnect", new { p_id = (await RelayStore.Devices()).Single(d => d.current).id });
        var unauthorized = await Assert.ThrowsAsync<HttpRequestException>(RelayStore.SyncAsync);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.True(RelayStore.NeedsPairing);

        // Even though the code is refused, the device stops using the lost token: afterwards
        // NeedsPairing is clear, the token differs from the imported one, and the imported URL is
        // kept.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => RelayStore.Join("000000"));
        Assert.Equal("This pairing code is unknown or has expired.", refused.Message);
        Assert.False(RelayStore.NeedsPairing);
        Assert.NotEqual(new string('f', 64), RelayStore.Config.token);
        Assert.Equal("https://other-ref.supabase.co/", RelayStore.Config.url);
    }

    [Fact]
    public async Task AddOverTheLimitThrowsAndStoresNothing()
    {
        await Fresh();
        // 32,000,000 bytes exceed the limit; Add throws synchronously before anything is stored or
        // a pass starts.
        Assert.Throws<InvalidOperationException>(() => RelayStore.Add("x", new byte[32_000_000]));
        Assert.Empty(RelayStore.Items);
    }

    [Fact]
    public async Task SeveralManifestPagesBringEveryItem()
    {
        var phone = await FreshPaired();
        // The fixture's stand-in lists two items a page.
        foreach (var text in new[] { "1", "2", "3", "4", "5" })
            await phone.Put(text);
        // With two items a page, one pass follows the cursor through three pages. Start 0 lists
        // items 1 and 2 with next set to item 2. Start 2 lists items 3 and 4 with next set to item
        // 4. Start 4 lists item 5, and since 4 + 1 is not less than 5, next is null.
        await RelayStore.SyncAsync();

        Assert.Equal(5, RelayStore.Items.Count);
    }
}
