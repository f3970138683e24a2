using System.Globalization;
using System.Text.Json;

namespace WinClip.Services;

/// <summary>
/// Outcome of applying the v1 update-feed schema to a query result.
/// </summary>
internal enum UpdateFeedStatus
{
    UpdateAvailable,
    UpToDate,
    NoInstallerForArchitecture,
    Malformed,
    UnsupportedSchema
}

/// <summary>
/// Result of evaluating a v1 update-feed document against the running
/// build. <see cref="Update"/> is non-null only for <see cref="UpdateFeedStatus.UpdateAvailable"/>.
/// </summary>
internal sealed record UpdateFeedResult(
    UpdateFeedStatus Status,
    UpdateInfo? Update,
    string Detail);

/// <summary>
/// Pure parser/validator for the v1 JSON update feed. Performs no I/O.
/// </summary>
internal static class UpdateFeed
{
    /// <summary>Highest schemaVersion this client understands.</summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>
    /// Current process architecture as used for installer selection:
    /// "x64" or "arm64". Anything that is not arm64 maps to x64.
    /// </summary>
    public static string CurrentArchitecture =>
        System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture ==
        System.Runtime.InteropServices.Architecture.Arm64
            ? "arm64"
            : "x64";

    /// <summary>
    /// Validates a v1 feed document and decides whether it offers an
    /// installer the client can use. Problems with the document are
    /// reported as a <see cref="UpdateFeedStatus.Malformed"/> result with a
    /// descriptive detail so callers can degrade to a soft status.
    /// </summary>
    public static UpdateFeedResult Evaluate(
        string json,
        Version currentVersion,
        string architecture)
    {
        // The document is parsed before the using block so parse errors can become a Malformed
        // result rather than an exception.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            return Malformed("feed is not valid JSON (" + ex.Message + ")");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Malformed("feed root is not a JSON object");
            }

            if (!TryGetInt64(root, "schemaVersion", out var schemaVersion))
            {
                return Malformed("schemaVersion is missing");
            }

            // A newer schema is reported separately from Malformed so callers can tell an old
            // client from a broken feed.
            if (schemaVersion > SupportedSchemaVersion)
            {
                return new UpdateFeedResult(
                    UpdateFeedStatus.UnsupportedSchema,
                    null,
                    $"feed schemaVersion {schemaVersion} is newer than supported {SupportedSchemaVersion}");
            }

            // Checked after the newer-schema test, so zero and negatives are Malformed while
            // anything above 1 is UnsupportedSchema.
            if (schemaVersion < 1)
            {
                return Malformed($"schemaVersion {schemaVersion} is not valid");
            }

            if (!TryGetString(root, "version", out var versionRaw) ||
                !TryParseVersion(versionRaw, out var remoteVersion))
            {
                return Malformed("version is missing or is not MAJOR.MINOR.PATCH");
            }

            // Normalise away any leading "v" so it never doubles in labels.
            versionRaw = versionRaw.Trim().TrimStart('v', 'V');

            if (!IsNewer(remoteVersion, currentVersion))
            {
                return new UpdateFeedResult(
                    UpdateFeedStatus.UpToDate,
                    null,
                    $"current version {currentVersion} is up to date (feed: {versionRaw})");
            }

            // Installers are looked up only when the feed is newer, so an up-to-date result never
            // depends on them.
            if (!root.TryGetProperty("installers", out var installers) ||
                installers.ValueKind != JsonValueKind.Object)
            {
                return Malformed("installers is missing");
            }

            // The architecture key must match exactly, for example "x64" or "arm64" from
            // CurrentArchitecture.
            if (!installers.TryGetProperty(architecture, out var installer))
            {
                return new UpdateFeedResult(
                    UpdateFeedStatus.NoInstallerForArchitecture,
                    null,
                    $"feed version {versionRaw} has no {architecture} installer");
            }

            if (installer.ValueKind != JsonValueKind.Object)
            {
                return Malformed($"{architecture} installer is not an object");
            }

            // Only absolute https download URLs are accepted; http or relative URLs make the whole
            // feed Malformed.
            if (!TryGetString(installer, "url", out var url) || !IsHttpsUrl(url))
            {
                return Malformed($"{architecture} installer url is not an absolute https URL");
            }

            if (!TryGetString(installer, "sha256", out var sha256) || !IsSha256Hex(sha256))
            {
                return Malformed($"{architecture} installer sha256 is not 64 hex characters");
            }

            // Size is optional; a missing, non-integer, zero or negative size becomes null instead
            // of rejecting the feed.
            long? size = TryGetInt64(installer, "size", out var sizeValue) && sizeValue > 0
                ? sizeValue
                : null;

            // A missing or non-https release notes URL falls back to a fixed page rather than
            // failing.
            var releaseNotesUrl = TryGetString(root, "releaseNotesUrl", out var notesUrl) && IsHttpsUrl(notesUrl)
                ? notesUrl
                : "https://cyvanex.tech/apps/winclip/";

            string? notes = TryGetString(root, "releaseNotes", out var notesText) ? notesText : null;

            // A publish time without an offset is read as UTC; if missing or unparsable the
            // current time is used.
            var publishedAt = TryGetString(root, "publishedAt", out var publishedRaw) &&
                              DateTimeOffset.TryParse(
                                  publishedRaw,
                                  CultureInfo.InvariantCulture,
                                  DateTimeStyles.AssumeUniversal,
                                  out var parsedPublished)
                ? parsedPublished.UtcDateTime
                : DateTime.UtcNow;

            var info = new UpdateInfo
            {
                Version = versionRaw,
                DownloadUrl = url,
                ReleaseNotesUrl = releaseNotesUrl,
                ReleaseNotes = notes,
                SizeBytes = size,
                Sha256 = sha256,
                PublishedAt = publishedAt
            };

            return new UpdateFeedResult(
                UpdateFeedStatus.UpdateAvailable,
                info,
                $"update available: {versionRaw} (current: {currentVersion})");
        }
    }

    /// <summary>
    /// Parses a dotted numeric version ("MAJOR.MINOR.PATCH", optional
    /// leading "v"). Accepts two-part versions by treating the missing
    /// component as zero, mirroring <see cref="Version.TryParse(string, out Version?)"/>.
    /// </summary>
    public static bool TryParseVersion(string? raw, out Version version)
    {
        // Version is set even on failure so the out parameter is never null.
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var text = raw.Trim().TrimStart('v', 'V');
        // Version.TryParse needs two to four numeric parts, so "1" alone is rejected and "1.6"
        // becomes 1.6.0.0.
        if (!Version.TryParse(text, out var parsed))
        {
            return false;
        }

        version = Normalize(parsed);
        return true;
    }

    /// <summary>True when <paramref name="remote"/> is strictly newer than <paramref name="current"/>.</summary>
    public static bool IsNewer(Version remote, Version current) =>
        Normalize(remote) > Normalize(current);

    // Version.CompareTo treats unspecified components as -1, so 1.6.6
    // (Build/Revision == -1) would compare less than 1.6.6.0. Normalising
    // both sides to four non-negative components first keeps 1.6.6 and
    // 1.6.6.0 equal.
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool TryGetString(JsonElement obj, string name, out string value)
    {
        value = string.Empty;
        // Empty or whitespace strings count as missing, so required fields can never be blank.
        return obj.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               !string.IsNullOrWhiteSpace(value = element.GetString() ?? string.Empty);
    }

    private static bool TryGetInt64(JsonElement obj, string name, out long value)
    {
        value = 0;
        // Fractional numbers or values outside the long range fail TryGetInt64 and count as
        // missing.
        return obj.TryGetProperty(name, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt64(out value);
    }

    private static bool IsHttpsUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Either hex case is accepted; for example a 64-character mix of 0-9, a-f and A-F passes.
    /// </summary>
    private static bool IsSha256Hex(string value) =>
        value.Length == 64 && value.All(Uri.IsHexDigit);

    private static UpdateFeedResult Malformed(string detail) =>
        new(UpdateFeedStatus.Malformed, null, detail);
}
