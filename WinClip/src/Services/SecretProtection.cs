using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinClip.Services;

/// <summary>
/// Encrypts individual secret values so that a user-scoped settings file contains
/// no recoverable key material.
///
/// Encrypting the values with Windows Data Protection (DPAPI, user scope) means
/// a copy of the settings file, on its own, is useless.
/// </summary>
internal static class SecretProtector
{
    /// <summary>
    /// Marks a stored value as DPAPI-encrypted and versions the encoding, so the
    /// format can change without mistaking old values for new ones.
    /// </summary>
    private const string Prefix = "dpapi:";

    /// <summary>
    /// Extra entropy. DPAPI already ties a blob to the user account; this binds it
    /// to WinClip's settings as well.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("WinClip.Settings.v1");

    /// <summary>
    /// Encrypts a secret for storage.
    /// </summary>
    /// <param name="plaintext">The secret to protect; empty and null values pass through.</param>
    /// <returns>The encrypted, prefixed value, or the input unchanged when it is
    /// empty, already protected, or protection is unavailable.</returns>
    public static string? Protect(string? plaintext)
    {
        // Null and empty values are stored as they are, so they round-trip without a prefix.
        if (string.IsNullOrEmpty(plaintext)) return plaintext;

        // Never encrypt twice.
        if (plaintext.StartsWith(Prefix, StringComparison.Ordinal)) return plaintext;

        try
        {
            // DPAPI exists only on Windows. Elsewhere the value stays plaintext, and Unprotect
            // then returns it unchanged because it has no prefix.
            if (!OperatingSystem.IsWindows()) return plaintext;

            var encrypted = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(plaintext),
                Entropy,
                DataProtectionScope.CurrentUser);
            // ProtectedData returns binary data, so it is base64-encoded to fit in a JSON string.
            // Unprotect strips the prefix before decoding.
            return Prefix + Convert.ToBase64String(encrypted);
        }
        catch
        {
            // Leave the value as it was rather than destroying it.
            return plaintext;
        }
    }

    /// <summary>
    /// Recovers a secret written by <see cref="Protect"/>.
    /// </summary>
    /// <param name="storedValue">The value read from the settings file.</param>
    /// <returns>
    /// The plaintext. Legacy plaintext values are returned unchanged so that an
    /// existing installation keeps its credentials. Returns <c>null</c> when a
    /// protected value cannot be decrypted — for example when the file has been
    /// copied to another machine — so ciphertext is never treated as a credential.
    /// </returns>
    public static string? Unprotect(string? storedValue)
    {
        if (string.IsNullOrEmpty(storedValue)) return storedValue;
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Legacy plaintext value; accepted so nothing is lost on upgrade.
            return storedValue;
        }

        try
        {
            // A prefixed value cannot be decrypted off Windows, so null is returned instead of the
            // ciphertext.
            if (!OperatingSystem.IsWindows()) return null;

            var encrypted = Convert.FromBase64String(storedValue[Prefix.Length..]);
            // The entropy and scope must match Protect exactly. A value written by another user
            // account or with other entropy fails here and yields null.
            var plaintext = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plaintext);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// JSON converter that transparently encrypts a string property when writing and
/// decrypts it when reading. Apply it to secrets only; ordinary settings stay plaintext.
/// </summary>
internal sealed class DpapiStringConverter : JsonConverter<string>
{
    /// <inheritdoc />
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        // A value that cannot be decrypted comes back as null, so the settings property is read as
        // unset rather than holding ciphertext.
        return SecretProtector.Unprotect(reader.GetString());
    }

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        // Protect returns values that already carry the prefix unchanged, so writing the same
        // settings again never encrypts a value twice.
        writer.WriteStringValue(SecretProtector.Protect(value));
    }
}
