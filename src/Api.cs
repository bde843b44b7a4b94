/*
 * Defines the client-side shapes of API replies and errors: an exception carrying an HTTP status,
 * a mod catalog entry, and login, session and engine licence results. ModInfo derives kind flags
 * and comma-separated lists from its fields, and Validate rejects an entry whose identifiers or
 * install file extension don't fit its kind.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;

namespace TellaNex;

public class ApiException(int status, string msg) : Exception(msg)
{
    public int Status { get; } = status;
    /// <summary>
    /// True only for status 401 whose message starts with one of three fixed phrases; any other 401
    /// stays false.
    /// </summary>
    public bool LicenseEnded => Status == 401 && (Message.StartsWith("License is not active") || Message.StartsWith("Subscription has ended") || Message.StartsWith("This PC is no longer registered"));
}

public record ModInfo(string Id, string Name, string Description, string Version, string InstallName,
    long Size, long EncSize, string Sha256, DateTime Updated, string Kind = "rpf", string? Group = null, string? Companion = null,
    bool Hidden = false, string? Category = null, IReadOnlyList<string>? Changes = null)
{
    public bool IsAddon => Kind == "addon";
    public bool IsCitizen => Kind == "citizen";
    public bool IsReShade => Kind == "reshade";
    public string[] Companions => Companion?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
    public string[] Groups => Group?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
    /// <summary>
    /// Groups match as exact trimmed strings, so an entry with no Group shares with none.
    /// </summary>
    public bool SharesGroup(ModInfo other) => Groups.Intersect(other.Groups).Any();

    // The catalog arrives over the network - enforce its shape before any of these names
    // reach a path join (an attacker-supplied "installName" must not escape).
    internal static bool Safe(string? s) => s is not null && s.Length <= 100
        && System.Text.RegularExpressions.Regex.IsMatch(s, "^[A-Za-z0-9_.-]+$") && !s.Contains("..") && Path.GetFileName(s) == s;

    public void Validate()
    {
        var ext = Path.GetExtension(InstallName ?? "").ToLowerInvariant();
        // The extension is lowercased before matching, so "Mod.RPF" passes for kind "rpf", while
        // kind "rpf" with "x.zip" throws.
        if (!Safe(Id) || !Safe(InstallName) || !Companions.All(Safe) || ext != (IsAddon ? ".pjp" : (IsCitizen || IsReShade) ? ".zip" : ".rpf"))
            throw new InvalidDataException($"The server sent an invalid mod entry ('{Id}' / '{InstallName}'). Nothing was installed - contact Raldevex Labs.");
    }
}

public record LoginResult(string Token, string Owner, DateTime Expires);
public record MeResult(string Owner, DateTime Expires);
public record EngineLicResult(string Lic);
