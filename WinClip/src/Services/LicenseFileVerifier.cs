using System.Globalization;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace WinClip.Services;

/// <summary>
/// The result of checking a license file.
/// </summary>
internal sealed record LicenseFileVerdict(
    LicenseFileFailure Failure,
    DateTime? ExpiresAt = null)
{
    /// <summary>True only when the file passed every check.</summary>
    public bool IsValid => Failure == LicenseFileFailure.None;
}

/// <summary>
/// Verifies WinClip license files against the public key that ships with the
/// application.
///
/// A license file is the email text between
/// <c>-----BEGIN LICENSE FILE-----</c> and <c>-----END LICENSE FILE-----</c>,
/// base64-encoded JSON of the shape
///
/// <code>{ "enc": "&lt;base64 of the JSON payload&gt;",
///   "sig": "&lt;ed25519 signature&gt;", "alg": "..." }</code>
///
/// The signature covers <c>"license/"</c> followed by <c>enc</c>'s <b>raw</b>
/// base64 text, so that text is what is checked and what is decoded — never a
/// re-serialised copy, which would change bytes the signature covers.
/// </summary>
internal sealed class LicenseFileVerifier
{
    /// <summary>
    /// The public half of the WinClip signing key. Verification only — the
    /// private key is never part of the application.
    /// </summary>
    internal const string TrustAnchorHex = "c5901d9151d3bb696355b57c597f80e0f46e96376171f1b36808041de253d028";

    /// <summary>The product id a license file must name.</summary>
    internal const string ProductId = "YOUR-PRODUCT-ID";

    /// <summary>The policy id a license file must name.</summary>
    internal const string PolicyId = "YOUR-POLICY-ID";

    private const string Algorithm = "base64+ed25519";

    /// <summary>
    /// The prefix the signature is made over; it is part of the signed input.
    /// </summary>
    private const string SignaturePrefix = "license/";
    /// <summary>
    /// These markers have no spaces because all whitespace is removed before they are matched. A
    /// marker written with spaces would never match.
    /// </summary>
    private const string BeginMarker = "-----BEGINLICENSEFILE-----";
    private const string EndMarker = "-----ENDLICENSEFILE-----";

    /// <summary>
    /// An Ed25519 signature is always 64 bytes. Checking the length first lets any other length be
    /// refused before the signer runs.
    /// </summary>
    private const int Ed25519SignatureLength = 64;

    private readonly Ed25519PublicKeyParameters _publicKey;
    private readonly string _productId;
    private readonly string _policyId;

    internal LicenseFileVerifier(Ed25519PublicKeyParameters publicKey, string productId, string policyId)
    {
        _publicKey = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
        _productId = productId ?? throw new ArgumentNullException(nameof(productId));
        _policyId = policyId ?? throw new ArgumentNullException(nameof(policyId));
    }

    /// <summary>
    /// The verifier the shipped application uses, built from the trust anchor,
    /// product and policy above.
    /// </summary>
    internal static LicenseFileVerifier Production { get; } = new(
        new Ed25519PublicKeyParameters(Convert.FromHexString(TrustAnchorHex), 0),
        ProductId,
        PolicyId);

    /// <summary>
    /// Checks only the signature. Useful where a caller must tell a corrupted
    /// file from one that has merely expired; <see cref="Verify"/> answers the
    /// unified question.
    /// </summary>
    internal LicenseFileVerdict VerifySignature(string fileText)
        => new(CheckSignature(fileText, out _));

    /// <summary>
    /// Checks the signature, timestamps, product and policy.
    /// </summary>
    /// <param name="fileText">
    /// The pasted text or the file's lines; whitespace and the file's own
    /// header and footer lines are both accepted.
    /// </param>
    /// <param name="nowUtc">The time to check the file against.</param>
    internal LicenseFileVerdict Verify(string fileText, DateTime nowUtc)
    {
        // Nothing in the payload is read until the signature holds, so no unsigned content can
        // affect the verdict.
        var signatureFailure = CheckSignature(fileText, out var encRaw);
        if (signatureFailure != LicenseFileFailure.None)
        {
            return new LicenseFileVerdict(signatureFailure);
        }

        byte[] payloadBytes;
        try
        {
            // This decodes the same raw enc text that the signature covered, not a re-encoded
            // copy.
            payloadBytes = Convert.FromBase64String(encRaw!);
        }
        catch (FormatException)
        {
            return new LicenseFileVerdict(LicenseFileFailure.PayloadUnreadable);
        }

        try
        {
            using var document = JsonDocument.Parse(payloadBytes);
            return CheckPayload(document.RootElement, nowUtc);
        }
        catch (Exception ex) when (
            ex is JsonException or FormatException or ArgumentException or InvalidOperationException)
        {
            return new LicenseFileVerdict(LicenseFileFailure.PayloadUnreadable);
        }
    }

    private LicenseFileFailure CheckSignature(string fileText, out string? encRaw)
    {
        // If the check fails, the out value stays empty. Callers use encRaw only after None is
        // returned.
        encRaw = string.Empty;

        // All whitespace and the BOM are removed first, so text wrapped by an email client still
        // decodes as one base64 string.
        var base64Text = StripWhitespace(fileText ?? string.Empty)
            .Replace(BeginMarker, string.Empty)
            .Replace(EndMarker, string.Empty);
        if (base64Text.Length == 0)
        {
            return LicenseFileFailure.Malformed;
        }

        string? enc, sig, alg;
        try
        {
            var outerBytes = Convert.FromBase64String(base64Text);
            using var document = JsonDocument.Parse(outerBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return LicenseFileFailure.Malformed;
            }

            enc = ReadString(root, "enc");
            sig = ReadString(root, "sig");
            alg = ReadString(root, "alg");
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            return LicenseFileFailure.Malformed;
        }

        // The algorithm is checked before the signature, so a file naming another scheme is
        // reported as unsupported rather than as a bad signature.
        if (!string.Equals(alg, Algorithm, StringComparison.Ordinal))
        {
            return LicenseFileFailure.UnsupportedAlgorithm;
        }

        if (enc == null || sig == null)
        {
            return LicenseFileFailure.Malformed;
        }

        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(sig);
        }
        catch (FormatException)
        {
            return LicenseFileFailure.BadSignature;
        }

        if (signatureBytes.Length != Ed25519SignatureLength)
        {
            return LicenseFileFailure.BadSignature;
        }

        // The signed input is literal and byte-exact: the prefix plus the raw
        // base64 of the payload exactly as it appears in the file.
        var signedInput = Encoding.UTF8.GetBytes(SignaturePrefix + enc);

        bool signatureOk;
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, _publicKey);
            verifier.BlockUpdate(signedInput, 0, signedInput.Length);
            signatureOk = verifier.VerifySignature(signatureBytes);
        }
        catch (Exception)
        {
            return LicenseFileFailure.BadSignature;
        }

        if (!signatureOk)
        {
            return LicenseFileFailure.BadSignature;
        }

        encRaw = enc;
        return LicenseFileFailure.None;
    }

    private LicenseFileVerdict CheckPayload(JsonElement root, DateTime nowUtc)
    {
        if (!TryGetObject(root, "meta", out var meta)
            || !TryGetObject(root, "data", out var data)
            || !TryGetObject(data, "attributes", out var attributes)
            || !TryGetObject(data, "relationships", out var relationships))
        {
            return new LicenseFileVerdict(LicenseFileFailure.PayloadUnreadable);
        }

        // A missing issue timestamp is a malformed payload.
        if (!TryReadTimestamp(meta, "issued", out var issued) || issued == null
            || !TryReadTimestamp(meta, "expiry", out var fileExpiry)
            || !TryReadTimestamp(attributes, "expiry", out var attributesExpiry))
        {
            return new LicenseFileVerdict(LicenseFileFailure.PayloadUnreadable);
        }

        // A licence issued after the current time is refused. Because the clock never runs
        // backwards, it will not become valid by changing the date.
        if (issued.Value > nowUtc)
        {
            return new LicenseFileVerdict(LicenseFileFailure.NotYetValid);
        }

        // The expiry instant itself counts as expired. A null expiry means the licence never
        // expires.
        if (fileExpiry is { } expiry && expiry <= nowUtc)
        {
            return new LicenseFileVerdict(LicenseFileFailure.Expired);
        }

        if (attributesExpiry is { } grantedExpiry && grantedExpiry <= nowUtc)
        {
            return new LicenseFileVerdict(LicenseFileFailure.Expired);
        }

        // Product and policy are compared ordinally. A missing relationship reads as null and so
        // never matches.
        if (ReadRelationshipId(relationships, "product") != _productId
            || ReadRelationshipId(relationships, "policy") != _policyId)
        {
            return new LicenseFileVerdict(LicenseFileFailure.WrongProduct);
        }

        // The shorter of the two times, so the app never states a date the
        // licence will already have ended by.
        DateTime? effectiveExpiry = fileExpiry;
        // For example, a file expiry of 2 March and a granted expiry of 1 March give 1 March. If
        // only one is present, that one is used.
        if (attributesExpiry is { } shorter && (effectiveExpiry is null || shorter < effectiveExpiry))
        {
            effectiveExpiry = shorter;
        }

        return new LicenseFileVerdict(LicenseFileFailure.None, effectiveExpiry);
    }

    private static string StripWhitespace(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // U+FEFF is not counted as whitespace by char.IsWhiteSpace, so it is removed
            // explicitly. This stops a leading BOM from breaking base64 decoding.
            if (!char.IsWhiteSpace(c) && c != '\uFEFF')
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    private static string? ReadString(JsonElement parent, string name)
        => parent.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString()
            : null;

    private static bool TryGetObject(JsonElement parent, string name, out JsonElement child)
    {
        child = default;
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var el))
        {
            return false;
        }
        if (el.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        child = el;
        return true;
    }

    /// <summary>
    /// Reads an ISO-8601 string. An absent property or an explicit null both
    /// yield no value; a value that is present but not a parseable
    /// timestamp is a malformed payload.
    /// </summary>
    private static bool TryReadTimestamp(JsonElement parent, string name, out DateTime? value)
    {
        value = null;

        if (!parent.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // Without an offset the timestamp is read as UTC, and the result is always converted to
        // UTC so it compares correctly with nowUtc.
        if (!DateTimeOffset.TryParse(
                el.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed))
        {
            return false;
        }

        value = parsed.UtcDateTime;
        return true;
    }

    private static string? ReadRelationshipId(JsonElement relationships, string name)
    {
        if (!TryGetObject(relationships, name, out var rel)
            || !TryGetObject(rel, "data", out var data))
        {
            return null;
        }
        return ReadString(data, "id");
    }
}
