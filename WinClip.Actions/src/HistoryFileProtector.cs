using System.Security.Cryptography;
using System.Text;

namespace WinClip.Actions;

/// <summary>
/// Storage-level protection for history.json.
/// The plaintext on disk only ever lives in memory after we decrypt;
/// writes go through this layer too so legacy plaintext files get
/// silently re-encrypted on the next save.
///
/// Encryption uses Windows DPAPI via ProtectedData (current-user scope), so
/// the resulting blob only decrypts for the same Windows account.
/// There's no password vault to manage — recovery is "log in as you".
/// On non-Windows hosts (CI / cross-plat dev), the file is written as plain
/// JSON so tests can still exercise persistence logic.
/// </summary>
internal static class HistoryFileProtector
{
    /// <summary>
    /// This prefix separates encrypted files from legacy plaintext. Changing it makes existing
    /// encrypted files look like plaintext and get returned unread.
    /// </summary>
    private const string MagicHeader = "WCEH1\n";
    /// <summary>
    /// The entropy must be identical for Protect and Unprotect. Changing it makes existing history
    /// undecryptable, so ReadOrNull returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WinClip.History.v1");

    /// <summary>
    /// Read the file and return either plaintext JSON, or null if the file is
    /// missing or unreadable. Detects the magic header to know whether unwrap
    /// is needed; legacy plaintext files round-trip transparently.
    /// </summary>
    public static string? ReadOrNull(string path)
    {
        if (!File.Exists(path)) return null;

        try
        {
            var raw = File.ReadAllText(path);
            // An empty file comes back as an empty string, not null.
            if (string.IsNullOrEmpty(raw)) return raw;

            if (!raw.StartsWith(MagicHeader, StringComparison.Ordinal))
            {
                return raw; // legacy plaintext — caller will re-encrypt on next write
            }

            if (!OperatingSystem.IsWindows())
            {
                // Encrypted file but no DPAPI on this host — refuse to read it
                // so we don't accidentally treat the base64 blob as JSON.
                return null;
            }

            var payload = raw.Substring(MagicHeader.Length);
            var blob = Convert.FromBase64String(payload);
            return UnprotectWindows(blob);
        }
        catch
        {
            // Bad base64, a DPAPI failure (for example another Windows account) and IO errors all
            // read the same as a missing file.
            return null;
        }
    }

    public static void Write(string path, string plainJson)
    {
        var dir = Path.GetDirectoryName(path);
        // The directory part is empty when the path is a bare file name, so nothing is created
        // then.
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        if (!OperatingSystem.IsWindows())
        {
            // No DPAPI here — keep it simple, write plaintext.
            File.WriteAllText(path, plainJson);
            return;
        }

        var encrypted = ProtectWindows(Encoding.UTF8.GetBytes(plainJson));
        var contents = MagicHeader + Convert.ToBase64String(encrypted);

        // The blob is written to a temp file and then moved over the target. A failed write leaves
        // the previous history file intact.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, contents);
        File.Move(tmp, path, overwrite: true);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static byte[] ProtectWindows(byte[] data)
        => System.Security.Cryptography.ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string UnprotectWindows(byte[] data)
        => Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
}
