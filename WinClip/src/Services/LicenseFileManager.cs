using Microsoft.Extensions.Logging;
using WinClip.Extensions;
using WinClip.Models;

namespace WinClip.Services;

/// <summary>
/// Manages WinClip's local, signed license file.
///
/// A "license" is a plain text file the customer receives by email and pastes
/// into Settings. <see cref="LicenseFileVerifier"/> checks its cryptographic
/// signature and reads what it grants; nothing here talks to a server. Once
/// pasted, the file is kept in the settings store and the feature gate is
/// restored from it at every start-up.
///
/// The 30-day trial is unrelated to the file: it starts the first time the app
/// runs and is stored in the user's settings.
/// </summary>
public sealed class LicenseFileManager : ILicenseManager
{
    /// <summary>
    /// The trial runs from TrialStartDate for this many days. At 29.9 days it is still active, and
    /// at 30.0 it has expired.
    /// </summary>
    private const int TrialDurationDays = 30;

    private readonly SettingsManager _settings;
    private readonly FeatureGate _featureGate;
    private readonly ILogger<LicenseFileManager> _logger;
    private readonly LicenseFileVerifier _verifier;
    /// <summary>
    /// Tests can inject their own clock here. Every licensing check reads the time through
    /// AdvanceClock, never from this delegate directly.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly IClockMarkStore _clockMarks;

    private LicenseInfo? _currentLicense;

    public LicenseFileManager(
        SettingsManager settings,
        FeatureGate featureGate,
        ILogger<LicenseFileManager> logger)
        : this(settings, featureGate, logger, LicenseFileVerifier.Production)
    {
    }

    /// <summary>
    /// Internal constructor for tests: lets a test trust its own signing key
    /// and control which time the device appears to be on.
    /// </summary>
    internal LicenseFileManager(
        SettingsManager settings,
        FeatureGate featureGate,
        ILogger<LicenseFileManager> logger,
        LicenseFileVerifier verifier,
        Func<DateTime>? utcNow = null,
        IClockMarkStore? clockMarks = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _featureGate = featureGate ?? throw new ArgumentNullException(nameof(featureGate));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        // With no separate store given, the settings store also holds the clock mark, so the mark
        // survives restarts alongside the trial start.
        _clockMarks = clockMarks ?? _settings;
    }

    /// <summary>
    /// The time the licensing code works from: the system clock, held so it
    /// never reads earlier than a time already recorded (see
    /// <see cref="MonotonicClock"/>).
    ///
    /// Persisting the new mark is best-effort: if the write fails a warning is
    /// logged, this read still answers with the effective time, and the next
    /// read retries.
    /// </summary>
    private DateTime AdvanceClock()
    {
        var lastSeen = _clockMarks.LastSeenUtc;
        var effective = MonotonicClock.Effective(_utcNow(), lastSeen);
        // The mark is written only when the effective time moves past it. When the wall clock is
        // behind the mark, effective equals lastSeen and nothing is written.
        if (lastSeen != effective && !_clockMarks.TryPersistLastSeenUtc(effective))
        {
            _logger.LogWarning(
                "Could not persist the licence clock mark. Trial checks fall back to the system clock for this session.");
        }
        return effective;
    }

    public LicenseInfo? CurrentLicense => _currentLicense;

    public bool IsPro => _currentLicense?.IsPro ?? false;

    public bool IsTrialActive
    {
        get
        {
            // A Pro licence masks the trial completely, so a licensed user is never reported as
            // being in a trial.
            if (IsPro) return false;
            // Before RestoreFromSettings has recorded a start date there is no trial, so none is
            // reported as active.
            if (_settings.TrialStartDate == null) return false;
            var daysSinceStart = (AdvanceClock() - _settings.TrialStartDate.Value).TotalDays;
            return daysSinceStart < TrialDurationDays;
        }
    }

    public int TrialDaysRemaining
    {
        get
        {
            if (IsPro) return 0;
            if (_settings.TrialStartDate == null) return 0;
            var daysSinceStart = (AdvanceClock() - _settings.TrialStartDate.Value).TotalDays;
            // The cast truncates toward zero, so partial days still count as remaining. For
            // example, 2.7 days elapsed gives 30 - 2 = 28.
            var remaining = TrialDurationDays - (int)daysSinceStart;
            // This clamps to zero once the elapsed time is past 30 days, so the count never goes
            // negative.
            return Math.Max(0, remaining);
        }
    }

    public bool IsTrialExpired
    {
        get
        {
            if (IsPro) return false;
            if (_settings.TrialStartDate == null) return false;
            var daysSinceStart = (AdvanceClock() - _settings.TrialStartDate.Value).TotalDays;
            // Together with IsTrialActive this divides time at exactly 30 days, so both are never
            // true at once.
            return daysSinceStart >= TrialDurationDays;
        }
    }

    /// <summary>
    /// Not part of any licence — the file carries no device binding. Kept so
    /// <see cref="LicenseInfo"/> and the settings store, which already have the
    /// field, keep receiving a value.
    /// </summary>
    private string DeviceId => GetOrCreateDeviceId();

    /// <summary>
    /// Verifies a pasted license file and, if it is genuine, unlocks Pro.
    ///
    /// The input is a license <i>file</i>: the whole text from the email,
    /// including the BEGIN and END lines.
    /// </summary>
    public Task<LicenseValidationResult> ActivateAsync(string licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return Task.FromResult(LicenseValidationResult.Failure("invalid", "Paste your license file, including the BEGIN and END lines."));
        }

        // Surrounding whitespace is trimmed before storing, so the saved value is the same text
        // that was verified.
        var fileText = licenseKey.Trim();

        try
        {
            // The clock is advanced before verifying, so a licence cannot be made to verify by
            // setting the system date back before its expiry.
            var now = AdvanceClock();
            var verdict = _verifier.Verify(fileText, now);

            if (!verdict.IsValid)
            {
                _logger.LogWarning("Licence file refused: {Failure}", verdict.Failure);
                return Task.FromResult(ToFailure(verdict.Failure));
            }

            // State is changed only after a successful verdict, so a refused file leaves any
            // earlier licence in place.
            _currentLicense = BuildLicense(fileText, verdict, now);
            _settings.LicenseKey = fileText;
            _featureGate.IsLicensed = true;

            _logger.LogInformation(
                "Licence file activated (expires: {Expiry})",
                verdict.ExpiresAt?.ToString("yyyy-MM-dd") ?? "never");
            return Task.FromResult(LicenseValidationResult.Success(
                "License activated! Enjoy WinClip.",
                verdict.ExpiresAt));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during activation");
            return Task.FromResult(LicenseValidationResult.Failure(
                "error", "An unexpected error occurred. Please try again."));
        }
    }

    /// <summary>
    /// Re-checks the stored licence file.
    ///
    /// This needs no network: a file either verifies or it does not. A file
    /// that stops verifying reverts the app to unlicensed, but stays stored.
    /// </summary>
    public Task<LicenseValidationResult> RevalidateAsync()
    {
        // With nothing activated in this session there is nothing to re-check. In that case the
        // stored file is not reread from settings.
        if (_currentLicense == null || string.IsNullOrWhiteSpace(_currentLicense.Key))
        {
            _logger.LogDebug("No licence to revalidate");
            return Task.FromResult(LicenseValidationResult.Failure(
                "no_license", "No license file is active."));
        }

        try
        {
            var now = AdvanceClock();
            var verdict = _verifier.Verify(_currentLicense.Key, now);

            if (verdict.IsValid)
            {
                _currentLicense = BuildLicense(_currentLicense.Key, verdict, now);
                _featureGate.IsLicensed = true;
                return Task.FromResult(LicenseValidationResult.Success(
                    "License is valid.",
                    verdict.ExpiresAt));
            }

            _logger.LogWarning(
                "Licence file no longer verifies: {Failure}. Reverting to unlicensed.",
                verdict.Failure);

            // The file is kept so that a licence refused only because of the clock can verify
            // again later.
            RevertToUnlicensed(clearStored: false);
            return Task.FromResult(ToFailure(verdict.Failure));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during revalidation");
            return Task.FromResult(LicenseValidationResult.Failure(
                "error", "An unexpected error occurred during license validation."));
        }
    }

    /// <summary>
    /// Removes the license file and returns to the trial state.
    /// </summary>
    public Task DeactivateAsync()
    {
        RevertToUnlicensed(clearStored: true);
        _logger.LogInformation("License deactivated");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restores licence state from saved settings.
    /// Called once at start-up.
    /// </summary>
    public void RestoreFromSettings()
    {
        var settings = _settings.Current;

        // Start the trial on first launch. Guarded so it never overwrites an
        // existing value.
        var now = AdvanceClock();
        if (!settings.TrialStartDate.HasValue)
        {
            _settings.TrialStartDate = now;
            _logger.LogInformation("First launch detected — starting 30-day trial");
        }

        // Restore the saved licence file, if there is one.
        if (string.IsNullOrWhiteSpace(settings.LicenseKey))
        {
            _logger.LogDebug("No saved licence file found");
            _featureGate.IsLicensed = false;
            return;
        }

        LicenseFileVerdict verdict;
        try
        {
            // A throwing verifier must not stop start-up, so the app falls back to unlicensed.
            verdict = _verifier.Verify(settings.LicenseKey, now);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error verifying the saved licence file, starting unlicensed");
            RevertToUnlicensed(clearStored: false);
            return;
        }

        if (verdict.IsValid)
        {
            _currentLicense = BuildLicense(settings.LicenseKey, verdict, now);
            _featureGate.IsLicensed = true;
            _logger.LogInformation("Restored licence from settings");
            return;
        }

        // A saved value that is not a licence file at all is cleared. A
        // well-formed file that does not verify may be a genuine licence that
        // has expired, so it is kept.
        if (verdict.Failure == LicenseFileFailure.Malformed)
        {
            _logger.LogWarning("Saved value is not a licence file, clearing it from settings");
            RevertToUnlicensed(clearStored: true);
            return;
        }

        _logger.LogWarning(
            "Saved licence file did not verify ({Failure}), starting unlicensed",
            verdict.Failure);
        RevertToUnlicensed(clearStored: false);
    }

    private LicenseInfo BuildLicense(string fileText, LicenseFileVerdict verdict, DateTime now)
        => new(
            key: fileText,
            email: string.Empty,
            status: LicenseStatus.Pro,
            deviceId: DeviceId,
            activationCount: 0,
            expiresAt: verdict.ExpiresAt,
            lastValidated: now);

    /// <summary>
    /// Any unlisted failure, such as a bad signature, unsupported algorithm or unreadable payload,
    /// is reported to the user as a damaged or edited file.
    /// </summary>
    private static LicenseValidationResult ToFailure(LicenseFileFailure failure) => failure switch
    {
        LicenseFileFailure.WrongProduct
            => LicenseValidationResult.Failure(
                "wrong_product", "This isn't a WinClip license. Check that you pasted the license file for WinClip."),
        LicenseFileFailure.Expired
            => LicenseValidationResult.Failure(
                "expired", "This license has expired."),
        LicenseFileFailure.NotYetValid
            => LicenseValidationResult.Failure(
                "not_yet_valid", "This license isn't valid yet. Check that your computer's date and time are correct."),
        LicenseFileFailure.Malformed
            => LicenseValidationResult.Failure(
                "invalid", "That doesn't look like a WinClip license file. Paste the whole file, including the BEGIN and END lines."),
        _
            => LicenseValidationResult.Failure(
                "invalid", "The license file is damaged or was edited. Copy it again from your email."),
    };

    private void RevertToUnlicensed(bool clearStored)
    {
        _currentLicense = null;
        _featureGate.IsLicensed = false;
        if (clearStored)
        {
            _settings.LicenseKey = null;
        }
    }

    private string GetOrCreateDeviceId()
    {
        var settings = _settings.Current;
        if (!string.IsNullOrWhiteSpace(settings.DeviceId))
        {
            return settings.DeviceId;
        }

        // The ID is generated once and stored, so later calls return the same value.
        var deviceId = Guid.NewGuid().ToString("N");
        _settings.DeviceId = deviceId;
        return deviceId;
    }
}
