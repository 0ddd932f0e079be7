/*
 * One published version as the update manifest describes it: the version number, release notes
 * in Spanish and English, the installer's download address and the SHA-256 the downloaded file
 * must match. Read from JSON with camelCase keys (version, notesEs, notesEn, url, sha256).
 */
namespace LanveZa.BridaLio.Services;

public sealed record UpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string NotesEs { get; init; } = string.Empty;
    public string NotesEn { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    /// <summary>
    /// Hex digits in either letter case.
    /// </summary>
    public string Sha256 { get; init; } = string.Empty;
}
