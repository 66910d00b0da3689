namespace Cyrobex {
/// <summary>
/// One modpack version as the update channel, the embedded seed and installed.json describe it.
/// </summary>
internal sealed class Release {
    public int Schema { get; set; }
    public string Version { get; set; }
    public string Minecraft { get; set; }
    public string Forge { get; set; }
    public string Address { get; set; }
    public string Notes { get; set; }
    public Asset[] Files { get; set; }
}

/// <summary>
/// A file checked by size and SHA-256: fetched from Url, or written from Data (base64).
/// </summary>
internal sealed class Asset {
    public string Path { get; set; }
    public string Url { get; set; }
    public string Sha256 { get; set; }
    public string Data { get; set; }
    public long Size { get; set; }
}

/// <summary>
/// The Prism Launcher and Java archives, read from runtime.json.
/// </summary>
internal sealed class RuntimeAssets {
    public Asset Prism { get; set; }
    public Asset Java { get; set; }
}

internal sealed class Status {
    internal readonly string Message;
    internal readonly int Done, Total;
    internal Status(string message, int done, int total) { Message = message; Done = done; Total = total; }
}
}
