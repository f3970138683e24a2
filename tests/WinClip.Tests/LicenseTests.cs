using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using WinClip.Extensions;
using WinClip.Services;
using Xunit;

namespace WinClip.Tests;

/// <summary>
/// Licence files signed by a key made here, trusted through the verifier's internal constructor;
/// the shipped trust anchor is never used or passed.
/// </summary>
public class LicenseTests
{
    private const string Product = "test-product";
    private const string Policy = "test-policy";
    /// <summary>
    /// The manager reads time through _clock, so expiry and trial checks never depend on the real
    /// time.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// The verifier trusts Key; OtherKey signs files that must fail the signature check.
    /// </summary>
    private static readonly (Ed25519PrivateKeyParameters Private, Ed25519PublicKeyParameters Public) Key = NewKey();
    private static readonly (Ed25519PrivateKeyParameters Private, Ed25519PublicKeyParameters Public) OtherKey = NewKey();

    private DateTime _clock = Now;
    private readonly FeatureGate _gate = new();
    private readonly SettingsManager _settings;
    private readonly LicenseFileManager _manager;

    public LicenseTests()
    {
        // xUnit makes a new instance per test, so this runs before each one and no licence or
        // trial state carries over.
        if (Directory.Exists(TestEnvironment.AppDataFolder)) Directory.Delete(TestEnvironment.AppDataFolder, true);
        _settings = new SettingsManager();
        _manager = NewManager();
    }

    /// <summary>
    /// Time is read through the lambda, so changing _clock later also moves time for managers
    /// already made.
    /// </summary>
    private LicenseFileManager NewManager() => new(_settings, _gate, NullLogger<LicenseFileManager>.Instance,
        new LicenseFileVerifier(Key.Public, Product, Policy), () => _clock);

    private static (Ed25519PrivateKeyParameters, Ed25519PublicKeyParameters) NewKey()
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return ((Ed25519PrivateKeyParameters)pair.Private, (Ed25519PublicKeyParameters)pair.Public);
    }

    private static string LicenseFile(DateTime? issued = null, DateTime? expiry = null, string product = Product,
        Ed25519PrivateKeyParameters? signer = null)
    {
        var payload = JsonSerializer.Serialize(new
        {
            meta = new { issued = (issued ?? Now.AddDays(-1)).ToString("O"), expiry = expiry?.ToString("O") },
            data = new
            {
                attributes = new { expiry = expiry?.ToString("O") },
                relationships = new { product = new { data = new { id = product } }, policy = new { data = new { id = Policy } } }
            }
        });
        var enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload));
        var ed = new Ed25519Signer();
        ed.Init(true, signer ?? Key.Private);
        // The signature covers "license/" plus the base64 payload, not the raw JSON.
        var signed = Encoding.UTF8.GetBytes("license/" + enc);
        ed.BlockUpdate(signed, 0, signed.Length);
        var sig = Convert.ToBase64String(ed.GenerateSignature());
        // The outer envelope is base64 JSON carrying the payload, the signature and the algorithm
        // name.
        var outer = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { enc, sig, alg = "base64+ed25519" })));
        // Wrapped as an email client would.
        return "-----BEGIN LICENSE FILE-----\n" + string.Join("\n", outer.Chunk(64).Select(c => new string(c))) + "\n-----END LICENSE FILE-----\n";
    }

    [Fact]
    public async Task Licence_file_activates_revalidates_and_deactivates()
    {
        var result = await _manager.ActivateAsync(LicenseFile(expiry: Now.AddDays(365)));

        Assert.True(result.IsValid, result.Message);
        Assert.Equal(Now.AddDays(365), result.ExpiresAt);
        Assert.True(_manager.IsPro);
        Assert.True(_gate.IsLicensed);
        Assert.False(_manager.IsTrialActive);
        Assert.Contains("BEGIN LICENSE FILE", _settings.LicenseKey);

        Assert.True((await _manager.RevalidateAsync()).IsValid);

        // Day 400 is past the 365-day expiry. The status becomes expired and the gate is locked,
        // but the stored file is kept.
        _clock = Now.AddDays(400);
        var revalidated = await _manager.RevalidateAsync();
        Assert.Equal("expired", revalidated.Status);
        Assert.False(_gate.IsLicensed);
        Assert.NotNull(_settings.LicenseKey);

        // Only deactivation removes the stored file.
        await _manager.DeactivateAsync();
        Assert.False(_manager.IsPro);
        Assert.Null(_settings.LicenseKey);
        Assert.Equal("no_license", (await _manager.RevalidateAsync()).Status);
    }

    public static TheoryData<string, string, string> Refusals => new()
    {
        { "wrong product", LicenseFile(product: "other-product"), "wrong_product" },
        { "expired", LicenseFile(expiry: Now.AddMinutes(-1)), "expired" },
        { "not yet valid", LicenseFile(issued: Now.AddDays(2)), "not_yet_valid" },
        { "bad signature", LicenseFile(signer: OtherKey.Private), "invalid" },
        { "malformed", "-----BEGIN LICENSE FILE-----\nnot base64 at all\n-----END LICENSE FILE-----", "invalid" },
        { "empty", "   ", "invalid" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task Refused_files_give_their_own_failure_and_unlock_nothing(string why, string file, string status)
    {
        var result = await _manager.ActivateAsync(file);

        Assert.False(result.IsValid, why);
        Assert.Equal(status, result.Status);
        Assert.False(_manager.IsPro);
        Assert.False(_gate.IsLicensed);
        // A refused file is never stored.
        Assert.Null(_settings.LicenseKey);
    }

    [Fact]
    public void Bad_signature_and_malformed_files_are_told_apart()
    {
        var verifier = new LicenseFileVerifier(Key.Public, Product, Policy);

        // Both give status invalid, but the verifier keeps the reasons apart.
        Assert.Equal(LicenseFileFailure.BadSignature, verifier.Verify(LicenseFile(signer: OtherKey.Private), Now).Failure);
        Assert.Equal(LicenseFileFailure.Malformed, verifier.Verify("abc", Now).Failure);
        Assert.Equal(LicenseFileFailure.None, verifier.Verify(LicenseFile(), Now).Failure);
    }

    [Fact]
    public void Restore_at_start_up_keeps_a_valid_or_expired_file_and_clears_a_malformed_one()
    {
        _settings.LicenseKey = LicenseFile(expiry: Now.AddDays(10));
        NewManager().RestoreFromSettings();
        Assert.True(_gate.IsLicensed);
        // Restoring also starts the trial clock, even when a licence is valid.
        Assert.NotNull(_settings.TrialStartDate);

        // A ten-day licence seen at day 20 is expired. It stays in settings but unlocks nothing.
        _clock = Now.AddDays(20);
        var restored = NewManager();
        restored.RestoreFromSettings();
        Assert.False(restored.IsPro);
        Assert.False(_gate.IsLicensed);
        Assert.NotNull(_settings.LicenseKey);

        // Text that isn't a licence file is cleared at start-up.
        _settings.LicenseKey = "pasted something else";
        NewManager().RestoreFromSettings();
        Assert.Null(_settings.LicenseKey);
    }

    [Fact]
    public void Trial_runs_thirty_days_from_first_launch_and_a_clock_rollback_does_not_extend_it()
    {
        _manager.RestoreFromSettings();
        Assert.Equal(Now, _settings.TrialStartDate);
        Assert.True(_manager.IsTrialActive);
        // The trial runs 30 days from first start. 12.5 days in, 17.5 remain, which shows as 18.
        Assert.Equal(30, _manager.TrialDaysRemaining);

        _clock = Now.AddDays(12.5);
        Assert.Equal(18, _manager.TrialDaysRemaining);

        // The trial is expired exactly at day 30, not only after it.
        _clock = Now.AddDays(30);
        Assert.True(_manager.IsTrialExpired);
        Assert.False(_manager.IsTrialActive);
        Assert.Equal(0, _manager.TrialDaysRemaining);

        // Setting the system date back is held at the latest time already seen, even after a restart.
        _clock = Now.AddDays(1);
        var restarted = NewManager();
        restarted.RestoreFromSettings();
        Assert.True(restarted.IsTrialExpired);
        Assert.Equal(Now, _settings.TrialStartDate);
    }
}
