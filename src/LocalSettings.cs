namespace TellaNex;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Per-machine settings (server URL override, custom mods folder).</summary>
public class LocalSettings {
    /// <summary>
    /// A non-empty PJ_SERVER environment variable overrides the built-in address.
    /// </summary>
    public static string DefaultServer => Environment.GetEnvironmentVariable("PJ_SERVER") is { Length: > 0 } s ? s : "https://pajalabs.example";

    // Left out of the file when null: null = use the published address.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Server { get; set; }
    public string? ModsFolder { get; set; }
    // The compatibility (software rendering) fallback; written only when set.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SoftwareRender { get; set; }
    /// <summary>
    /// A blank or whitespace-only Server falls back to the default, the same as null.
    /// </summary>
    public string ServerUrl => string.IsNullOrWhiteSpace(Server) ? DefaultServer : Server!;
}

/// <summary>What is installed locally, from local.json.</summary>
public class InstalledMod {
    public string Id { get; set; } = "";
    public string Version { get; set; } = "";
    public string Path { get; set; } = "";
    public DateTime Installed { get; set; }
    public string Sha256 { get; set; } = "";
    public string? CompanionOf { get; set; }
    public string? Cache { get; set; }  // the saved look of a ReShade mod, to put back when an update removes it
}
