/*
 * Plain data types that carry defaults and no behaviour besides a timestamp helper: a relay item
 * with text, optional rich text or image and a receivedBy list, connection settings, a manifest of
 * receipts and deleted ids, and a sync preference.
 */
namespace Relay.Windows;

public sealed class RelayItem
{
    public Guid id { get; set; } = Guid.NewGuid();
    public string text { get; set; } = "";
    /// <summary>
    /// New items are stamped at construction from AppleNow, so the value reflects when the object
    /// was created.
    /// </summary>
    public double created { get; set; } = AppleNow();
    public string device { get; set; } = "Windows";
    public List<string> receivedBy { get; set; } = [];

    /// <summary>
    /// Converts Unix milliseconds to fractional seconds, then subtracts a fixed 978307200; for
    /// example, Unix time 978307201.5 s yields 1.5.
    /// </summary>
    public static double AppleNow() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d - 978307200;

    public string? richText { get; set; }
    public string? image { get; set; }
    public bool uploaded { get; set; }
}

public sealed class RelayConfig
{
    public string url { get; set; } = "";
    public string publishableKey { get; set; } = "";
    public string token { get; set; } = "";
}

internal sealed class RelayManifest
{
    public Guid? next { get; set; }
    public long generation { get; set; }
    public string revision { get; set; } = "";
    public List<RelayReceipt> items { get; set; } = [];
    public bool enabled { get; set; } = true;
    public List<Guid> deleted { get; set; } = [];
}

internal sealed class RelayReceipt
{
    public Guid id { get; set; }
    public List<string> receivedBy { get; set; } = [];
}

internal sealed class RelaySyncPreference
{
    public bool enabled { get; set; } = true;
    public bool pending { get; set; }
}
