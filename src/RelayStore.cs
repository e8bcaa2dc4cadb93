/*
 * Keeps a local inbox of relay items on disk and synchronizes it with a remote service reached
 * through a single RPC endpoint. Initialize loads the inbox, the connection config, the history
 * generation and the sync preference. After that, SyncAsync and the user actions share and change
 * the static state, and they notify listeners through Changed. Most actions bump
 * syncChoiceVersion, and a sync pass in progress compares the version it captured against it, so
 * it stops early or reruns. EnsureService registers the token once before most server calls, and
 * the inbox and preference files are written to a temp file and then moved over the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Relay.Windows;

public static class RelayStore
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay Public");
    private static readonly string InboxPath = Path.Combine(Folder, "inbox.json");
    private static readonly string SyncControlPath = Path.Combine(Folder, "sync-control.json");
    private static readonly string ConfigPath = Path.Combine(Folder, "connection.dat");
    /// <summary>
    /// Extra entropy for ProtectedData, so the config file decrypts only for the same Windows user
    /// with these same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("com.zalnotro.Relay.Windows.v1");
    /// <summary>
    /// Shared client whose timeout covers each request, including uploads of items up to the 32 MB
    /// limit that Add enforces.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(180) };
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string GenerationPath = Path.Combine(Folder, "history-generation.json");
    private static readonly string RegistrationPath = Path.Combine(Folder, "device-registration.json");
    /// <summary>
    /// Re-entry guard: a SyncAsync call made while another is running returns at once.
    /// </summary>
    private static bool syncing;
    /// <summary>
    /// Bumped by user actions that change server or local state; a pass whose captured value no
    /// longer matches abandons its remaining work.
    /// </summary>
    private static int syncChoiceVersion;
    /// <summary>
    /// Revision from the last uninterrupted, consistent receive, sent with the first manifest read;
    /// it is cleared whenever local items may have diverged.
    /// </summary>
    private static string? syncedRevision;
    /// <summary>
    /// Server history generation; a change wipes the local items, and relay_put bodies carry it.
    /// </summary>
    private static long generation;
    public static event Action? Changed;
    public static List<RelayItem> Items { get; private set; } = [];
    public static bool NeedsPairing { get; private set; }
    public static RelayConfig Config { get; private set; }
    public static bool SyncEnabled { get; private set; } = true;
    public static bool SyncControlPending { get; private set; }

    public static void Initialize()
    {
        Directory.CreateDirectory(Folder);
        // A missing or unparsable inbox yields an empty list rather than failing startup.
        try { Items = JsonSerializer.Deserialize<List<RelayItem>>(File.ReadAllText(InboxPath), JsonOptions) ?? []; }
        catch { Items = []; }
        // Fallback order: the encrypted local file, then a file on a removable drive, then a newly
        // generated config below.
        Config = LoadConfig() ?? DiscoverRemovableConfig();
        // Generation stays 0 when the file is absent or unreadable.
        try { generation = JsonSerializer.Deserialize<long>(File.ReadAllText(GenerationPath)); }
        catch { }
        try
        {
            var preference = JsonSerializer.Deserialize<RelaySyncPreference>(File.ReadAllText(SyncControlPath), JsonOptions);
            if (preference is not null)
            {
                SyncEnabled = preference.enabled;
                SyncControlPending = preference.pending;
            }
        }
        catch { }
        // The new token comes from 32 random bytes, giving 64 lowercase hex characters, exactly
        // the minimum that IsValid accepts.
        if (Config is null)
        {
            Config = new RelayConfig
            {
                url = "https://your-project-ref.supabase.co",
                publishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY",
                token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
            };
        }
        // Saved every time, so a config found on a removable drive or generated here is found by
        // LoadConfig on the next start.
        SaveConfig(Config);
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns false for an unreadable or invalid file and leaves the current config untouched.
    /// </summary>
    public static bool ImportConfig(string path)
    {
        try
        {
            var imported = JsonSerializer.Deserialize<RelayConfig>(File.ReadAllText(path), JsonOptions);
            if (!IsValid(imported)) return false;
            // A new token is not registered yet, so EnsureService must create it on the next call.
            if (Config.token != imported!.token) File.Delete(RegistrationPath);
            Config = imported;
            SaveConfig(imported!);
            return true;
        }
        catch { return false; }
    }

    private static RelayConfig? LoadConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return null;
            var encrypted = File.ReadAllBytes(ConfigPath);
            // Unprotect throws for another user or different entropy; the catch turns that into
            // null, so Initialize falls back.
            var config = JsonSerializer.Deserialize<RelayConfig>(ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser), JsonOptions);
            return IsValid(config) ? config : null;
        }
        catch { return null; }
    }

    private static void SaveConfig(RelayConfig config)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(config);
        var encrypted = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(ConfigPath, encrypted);
    }

    private static RelayConfig? DiscoverRemovableConfig()
    {
        // Only ready removable drives are searched, the two relative paths in order; the first
        // valid config wins and unreadable files are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Removable))
        {
            foreach (var relative in new[] { Path.Combine("Relay", "connection.json"), "relay-connection.json" })
            {
                var path = Path.Combine(drive.RootDirectory.FullName, relative);
                try
                {
                    if (!File.Exists(path)) continue;
                    var config = JsonSerializer.Deserialize<RelayConfig>(File.ReadAllText(path), JsonOptions);
                    if (IsValid(config)) return config;
                }
                catch { }
            }
        }
        return null;
    }

    private static bool IsValid(RelayConfig? c) =>
        c is not null && Uri.TryCreate(c.url, UriKind.Absolute, out var url) &&
        url.Scheme == "https" && url.Host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase) && url.AbsolutePath == "/" && url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0 &&
        c.publishableKey.Length > 20 && c.token.Length >= 64;

    /// <summary>
    /// Reruns whenever the version moved during a pass. Exceptions are swallowed only in that case
    /// and otherwise reach the caller. The finally block always clears the guard and raises
    /// Changed.
    /// </summary>
    public static async Task SyncAsync()
    {
        if (syncing) return;
        syncing = true;
        try
        {
            int version;
            do
            {
                version = syncChoiceVersion;
                // Example: a pass starts at version 3 and ToggleSync makes it 4, so the pass
                // returns early and the loop runs again with 4.
                try { await SyncOnceAsync(version); }
                catch when (version != syncChoiceVersion) { }
            } while (version != syncChoiceVersion);
        }
        finally { syncing = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// Order: register, push a pending toggle, read the manifest, reconcile generation and
    /// deletions, upload local items, then receive.
    /// </summary>
    private static async Task SyncOnceAsync(int version)
    {
        var config = Config;
        if (config is null) return;
        await EnsureService();
        if (SyncControlPending)
        {
            var response = await Rpc(config, "relay_set_sync_enabled", new { p_token = config.token, p_enabled = SyncEnabled });
            if (version != syncChoiceVersion) return;
            // The server must echo the requested state; otherwise this throws, and pending stays
            // true so the next sync resends it.
            if (JsonSerializer.Deserialize<bool>(response) != SyncEnabled)
                throw new InvalidDataException("Relay did not confirm the requested server state.");
            SyncControlPending = false;
            SaveSyncControl();
            // Disabling ends the pass here, with no upload or receive.
            if (!SyncEnabled) return;
        }
        var state = await ReadManifest(config, null, syncedRevision);
        if (version != syncChoiceVersion) return;
        // A different generation means the server history was replaced, so every local item,
        // uploaded or not, is dropped and the known revision is forgotten.
        if (generation != state.generation)
        {
            Items = [];
            generation = state.generation;
            File.WriteAllText(GenerationPath, JsonSerializer.Serialize(generation));
            syncedRevision = null;
        }
        Items.RemoveAll(i => state.deleted.Contains(i.id));
        SaveInbox();
        // The server's disabled state overrides the local choice and clears any pending toggle.
        if (!state.enabled)
        {
            SyncEnabled = false;
            SyncControlPending = false;
            SaveSyncControl();
            return;
        }
        if (!SyncEnabled)
        {
            SyncEnabled = true;
            SaveSyncControl();
        }
        // Only unuploaded items from this device are sent. ToArray snapshots them because
        // SaveInbox replaces the Items list. Saving after each upload keeps progress if a later
        // upload fails.
        foreach (var item in Items.Where(i => !i.uploaded && i.device == "Windows").ToArray())
        {
            if (version != syncChoiceVersion || !SyncEnabled) return;
            await Rpc(config, "relay_put", new { p_token = config.token, p_item = item });
            item.uploaded = true;
            SaveInbox();
        }
        // The manifest already read serves as the first page.
        await ReceiveChanges(config, state, version);
    }

    /// <summary>
    /// Changes only local state and does not start a sync; the next SyncAsync pushes the pending
    /// choice. The version bump makes a pass already running stop and rerun.
    /// </summary>
    public static void ToggleSync()
    {
        syncChoiceVersion++;
        SyncEnabled = !SyncEnabled;
        SyncControlPending = true;
        SaveSyncControl();
        Changed?.Invoke();
    }

    private static void SaveSyncControl()
    {
        var output = SyncControlPath + ".tmp";
        // Writing to a temp file and then moving it over the target avoids leaving a truncated
        // preference file if the write fails.
        File.WriteAllText(output, JsonSerializer.Serialize(new RelaySyncPreference { enabled = SyncEnabled, pending = SyncControlPending }));
        File.Move(output, SyncControlPath, true);
    }

    /// <summary>
    /// after is the paging cursor, null for the first page; knownRevision is passed only on a
    /// sync's first read.
    /// </summary>
    private static async Task<RelayManifest> ReadManifest(RelayConfig config, Guid? after, string? knownRevision)
    {
        var response = await Rpc(config, "relay_manifest", new { p_token = config.token, p_after = after, p_known_revision = knownRevision });
        return JsonSerializer.Deserialize<RelayManifest>(response, JsonOptions) ?? throw new InvalidDataException("Relay returned an invalid inbox summary.");
    }

    /// <summary>
    /// Follows page.next until it is null. consistent stays true only if every page reports the
    /// first page's revision, and only then is that revision kept.
    /// </summary>
    private static async Task ReceiveChanges(RelayConfig config, RelayManifest firstPage, int version)
    {
        Guid? after = null;
        string? firstRevision = null;
        var consistent = true;
        var nextPage = firstPage;
        do
        {
            if (version != syncChoiceVersion || !SyncEnabled) return;
            // The first iteration uses the page passed in; later ones fetch with the cursor.
            var page = nextPage ?? await ReadManifest(config, after, null);
            if (version != syncChoiceVersion) return;
            nextPage = null;
            if (!page.enabled)
            {
                SyncEnabled = false;
                SyncControlPending = false;
                SaveSyncControl();
                return;
            }
            firstRevision ??= page.revision;
            consistent &= firstRevision == page.revision;
            foreach (var entry in page.items)
            {
                if (version != syncChoiceVersion || !SyncEnabled) return;
                var local = Items.FirstOrDefault(i => i.id == entry.id);
                if (local is null)
                {
                    // Unknown ids are fetched one at a time. The reply must hold exactly that
                    // item, and SingleOrDefault also throws if it holds more than one.
                    var single = JsonSerializer.Deserialize<List<RelayItem>>(await Rpc(config, "relay_fetch_item", new { p_token = config.token, p_id = entry.id }), JsonOptions);
                    local = single?.SingleOrDefault();
                    if (local is null || local.id != entry.id) throw new InvalidDataException("Relay returned an unexpected inbox item.");
                    Items.Add(local);
                    // A failed save removes the item again, so memory matches the file on disk.
                    try { SaveInbox(); }
                    catch { Items.Remove(local); throw; }
                }
                else if (!local.uploaded || !local.receivedBy.SequenceEqual(entry.receivedBy))
                {
                    // A known item takes the server's view: it is marked uploaded and its
                    // receivedBy list is replaced.
                    local.uploaded = true;
                    local.receivedBy = entry.receivedBy;
                    SaveInbox();
                }
                if (version != syncChoiceVersion) return;
                // Acknowledges only items from other devices not yet listing Windows; receivedBy
                // was just refreshed, so acks are not repeated.
                if (local.device != "Windows" && !local.receivedBy.Contains("Windows"))
                    await Rpc(config, "relay_ack", new { p_token = config.token, p_id = entry.id, p_device = "Windows" });
            }
            after = page.next;
        } while (after is not null);
        // An interrupted pass leaves syncedRevision unchanged.
        if (version == syncChoiceVersion)
            syncedRevision = consistent ? firstRevision : null;
    }

    /// <summary>
    /// All calls share one endpoint. The body is serialized, p_token is moved from it to the top
    /// level, and relay_put also gets the current generation. For example, {p_token, p_id,
    /// p_device} is sent as {p_token, p_rpc, p_body:{p_id, p_device}}.
    /// </summary>
    private static async Task<string> Rpc(RelayConfig config, string rpc, object body)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(body))!;
        values.Remove("p_token");
        var child = values.ToDictionary(pair => pair.Key, pair => (object)pair.Value);
        if (rpc == "relay_put") child["generation"] = generation;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(config.url), "rest/v1/rpc/relay_public"));
        request.Headers.TryAddWithoutValidation("apikey", config.publishableKey);
        request.Content = new StringContent(JsonSerializer.Serialize(new { p_token = config.token, p_rpc = rpc, p_body = child }), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        // A 401 sets NeedsPairing; only Join and FreshLocal clear it.
        if (response.StatusCode == HttpStatusCode.Unauthorized) NeedsPairing = true;
        if (!response.IsSuccessStatusCode)
        {
            string message;
            // Uses the "message" property of an error body when present, else a generic text, and
            // throws with the status code.
            try { message = JsonDocument.Parse(json).RootElement.GetProperty("message").GetString() ?? "Relay service request failed."; }
            catch { message = "Relay service request failed."; }
            throw new HttpRequestException(message, null, response.StatusCode);
        }
        return json;
    }

    /// <summary>
    /// The registration file is the only marker of registration. A failed request throws before the
    /// file is written, so the next call retries. ImportConfig and FreshLocal delete the file when
    /// the token changes.
    /// </summary>
    private static async Task EnsureService()
    {
        var config = Config;
        if (config is null || File.Exists(RegistrationPath)) return;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(config.url), "rest/v1/rpc/relay_public_create"));
        request.Headers.TryAddWithoutValidation("apikey", config.publishableKey);
        request.Content = new StringContent(JsonSerializer.Serialize(new { p_token = config.token, p_name = Environment.MachineName }), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
        File.WriteAllText(RegistrationPath, json);
    }

    /// <summary>
    /// current is true for this machine; Disconnect uses it to decide whether to replace local
    /// state.
    /// </summary>
    public sealed class Device
    {
        public Guid id { get; set; }
        public string name { get; set; } = "";
        public bool current { get; set; }
    }

    public static async Task<List<Device>> Devices()
    {
        await EnsureService();
        var response = await Rpc(Config!, "devices", new { });
        // A null JSON reply becomes an empty list.
        return JsonSerializer.Deserialize<List<Device>>(response, JsonOptions) ?? [];
    }

    public static async Task<string> Invite()
    {
        await EnsureService();
        var response = await Rpc(Config!, "invite", new { });
        using var document = JsonDocument.Parse(response);
        // Throws if the reply has no "code" property.
        return document.RootElement.GetProperty("code").GetString()!;
    }

    /// <summary>
    /// After a 401, joining first switches to a fresh token. A successful join resets the local
    /// history to generation 0 and runs a full sync.
    /// </summary>
    public static async Task Join(string code)
    {
        syncChoiceVersion++;
        if (NeedsPairing) FreshLocal();
        await EnsureService();
        await Rpc(Config!, "join", new { p_code = code.Trim() });
        Items = []; generation = 0; File.WriteAllText(GenerationPath, "0"); syncedRevision = null; SaveInbox(); NeedsPairing = false;
        await SyncAsync();
    }

    /// <summary>
    /// Removes the item locally only after the server call succeeds, then raises Changed itself
    /// because no sync follows.
    /// </summary>
    public static async Task Delete(Guid id)
    {
        syncChoiceVersion++;
        await EnsureService();
        await Rpc(Config!, "delete", new { p_id = id });
        Items.RemoveAll(i => i.id == id);
        SaveInbox();
        syncedRevision = null;
        Changed?.Invoke();
    }

    public static async Task Clear()
    {
        syncChoiceVersion++;
        await EnsureService();
        // Local items change only through the following SyncAsync, from whatever manifest the
        // server then returns.
        await Rpc(Config!, "clear", new { });
        await SyncAsync();
        Changed?.Invoke();
    }

    public static async Task Disconnect(Device device)
    {
        syncChoiceVersion++;
        // Calls Rpc without EnsureService; local state is replaced only when the disconnected
        // device is this one.
        await Rpc(Config!, "disconnect", new { p_id = device.id });
        if (device.current) FreshLocal();
        Changed?.Invoke();
    }

    public static async Task Reset()
    {
        syncChoiceVersion++;
        // The following sync registers the new token through EnsureService before reading.
        await Rpc(Config!, "reset", new { });
        FreshLocal();
        await SyncAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps the server address and key. Deleting the registration file makes EnsureService register
    /// the new token on the next call.
    /// </summary>
    private static void FreshLocal()
    {
        foreach (var path in new[] { ConfigPath, RegistrationPath, GenerationPath })
            if (File.Exists(path)) File.Delete(path);
        Config = new RelayConfig
        {
            url = Config.url,
            publishableKey = Config.publishableKey,
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
        };
        SaveConfig(Config);
        // Sync is re-enabled with nothing pending, so the next pass starts from an empty inbox at
        // generation 0.
        Items = []; generation = 0; syncedRevision = null; NeedsPairing = false; SyncEnabled = true; SyncControlPending = false;
        SaveSyncControl(); SaveInbox();
    }

    public static void Add(string? text, byte[]? image)
    {
        // Whitespace-only text without an image is ignored.
        if (string.IsNullOrWhiteSpace(text) && image is null) return;
        // Counts the UTF-8 text bytes plus the raw image bytes before Base64 encoding. For
        // example, a 31,999,000-byte image with 2,000 bytes of text totals 32,001,000 and throws.
        if (Encoding.UTF8.GetByteCount(text ?? "") + (image?.Length ?? 0) > 32_000_000) throw new InvalidOperationException("This item is larger than Relay's 32 MB limit.");
        Items.Insert(0, new RelayItem { text = text, image = image is null ? null : Convert.ToBase64String(image) });
        SaveInbox();
        // The sync is not awaited, so its exceptions are not observed here.
        _ = SyncAsync();
    }

    private static void SaveInbox()
    {
        // Re-sorts newest first by created and assigns a new list, so anyone holding the previous
        // list keeps a stale copy.
        Items = [.. Items.OrderByDescending(i => i.created)];
        var output = InboxPath + ".tmp";
        File.WriteAllText(output, JsonSerializer.Serialize(Items));
        File.Move(output, InboxPath, true);
    }
}
