using System.Reflection;

namespace WinClip;

/// <summary>
/// Build / version metadata read from the AssemblyInformationalVersion attribute,
/// which is populated from the ReleaseVersion MSBuild property at build time.
/// </summary>
public static class AppInfo
{
    /// <summary>Full version string as embedded in the binary, e.g. "2.2.4+8a73b9a".</summary>
    public static readonly string Version = typeof(AppInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "1.0.0";

    /// <summary>Version without git-hash metadata, e.g. "2.2.4" — for display in UI.</summary>
    public static readonly string DisplayVersion;

    static AppInfo()
    {
        var plus = Version.IndexOf('+');
        // DisplayVersion keeps everything before the first '+', so "2.2.4+8a73b9a" shows as
        // "2.2.4"; a pre-release suffix such as "-rc.1" stays visible here.
        DisplayVersion = plus >= 0 ? Version.Substring(0, plus) : Version;
    }

    public const string ProductName = "WinClip";

    /// <summary>Public URL of the auto-update manifest.</summary>
    public const string UpdateUrl = "https://updates.example/latest.json";

    /// <summary>Public release-notes page, what users land on when they click the notes link.</summary>
    public const string ReleasesPage = "https://apps.example/winclip/";

    /// <summary>Parses the semantic part of <see cref="Version"/> (before any "+git-hash" metadata).</summary>
    public static Version GetCurrentVersion()
    {
        var raw = Version;
        var plus = raw.IndexOf('+');
        if (plus >= 0) raw = raw.Substring(0, plus);
        // Strip any pre-release suffix (e.g. "-rc.1") before parsing, since
        // System.Version only accepts X.Y.Z[.W].
        var dash = raw.IndexOf('-');
        // "2.3.0-rc.1+abc" becomes "2.3.0", so a release candidate compares equal to its final
        // release.
        if (dash >= 0) raw = raw.Substring(0, dash);
        // Any string System.Version rejects, such as a single component or non-numeric text, falls
        // back to 1.0.0 instead of throwing, so update comparisons still get a value.
        return System.Version.TryParse(raw, out var v) ? v : new Version(1, 0, 0);
    }
}
