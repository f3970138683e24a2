using System;

namespace WinClip.Models;

/// <summary>
/// Represents the current license state and information for the WinClip application.
/// Immutable record containing license validation results and activation details.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseInfo"/> class.
    /// </summary>
    /// <param name="key">The license key (masked for security).</param>
    /// <param name="email">The email associated with the license.</param>
    /// <param name="status">The current license status.</param>
    /// <param name="deviceId">The device identifier.</param>
    /// <param name="activationCount">The number of activations used.</param>
    /// <param name="expiresAt">The expiration date, if applicable.</param>
    /// <param name="lastValidated">The last validation timestamp.</param>
    public LicenseInfo(
        string key,
        string email,
        LicenseStatus status,
        string deviceId,
        int activationCount,
        DateTime? expiresAt,
        DateTime lastValidated)
    {
        // Null is rejected, but empty strings are accepted for key, email and deviceId.
        Key = key ?? throw new ArgumentNullException(nameof(key));
        Email = email ?? throw new ArgumentNullException(nameof(email));
        Status = status;
        DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        // ActivationCount is not range-checked; any int is stored.
        ActivationCount = activationCount;
        // A null value means the license never expires; IsExpired is then always false.
        ExpiresAt = expiresAt;
        LastValidated = lastValidated;
    }
    
    /// <summary>
    /// Gets the license key (masked for display purposes).
    /// </summary>
    public string Key { get; }
    
    /// <summary>
    /// Gets the email address associated with the license.
    /// </summary>
    public string Email { get; }
    
    /// <summary>
    /// Gets the current license status.
    /// </summary>
    public LicenseStatus Status { get; }
    
    /// <summary>
    /// Gets the expiration date and time for the license.
    /// </summary>
    public DateTime? ExpiresAt { get; }
    
    /// <summary>
    /// Gets the timestamp of last successful validation.
    /// </summary>
    public DateTime LastValidated { get; }
    
    /// <summary>
    /// Gets the unique device identifier.
    /// </summary>
    public string DeviceId { get; }
    
    /// <summary>
    /// Gets the number of activations currently used.
    /// </summary>
    public int ActivationCount { get; }
    
    /// <summary>
    /// Gets a value indicating whether the license has expired.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
    
    /// <summary>
    /// Gets a value indicating whether the license is valid and active.
    /// </summary>
    public bool IsPro => Status == LicenseStatus.Pro && !IsExpired;
    
    /// <summary>
    /// Returns a string representation of the license information.
    /// </summary>
    /// <returns>A formatted string with license details.</returns>
    public override string ToString()
    {
        // Dates are printed without a time-zone label, even though expiry checks compare against
        // DateTime.UtcNow.
        var expiryInfo = ExpiresAt.HasValue 
            ? $", Expires: {ExpiresAt.Value:yyyy-MM-dd}" 
            : ", Never expires";
            
        return $"LicenseInfo: {Status} - Last Verified: {LastValidated:yyyy-MM-dd}{expiryInfo}";
    }
}

/// <summary>
/// Enumeration of possible license statuses.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Free tier - limited functionality or trial period.
    /// </summary>
    Free,
    
    /// <summary>
    /// Pro tier - full functionality access.
    /// </summary>
    Pro
}
