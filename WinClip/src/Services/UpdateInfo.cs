namespace WinClip.Services;

/// <summary>
/// A newer version offered by the update feed, with the installer for this machine's architecture.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string ReleaseNotesUrl { get; init; } = string.Empty;
    public string? ReleaseNotes { get; init; }
    public long? SizeBytes { get; init; }
    /// <summary>Hex SHA-256 of the installer, checked after the download.</summary>
    public string Sha256 { get; init; } = string.Empty;
    public DateTime PublishedAt { get; init; }
}
