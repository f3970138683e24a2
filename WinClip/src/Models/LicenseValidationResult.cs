using System;

namespace WinClip.Models;

/// <summary>
/// Represents the result of a license validation operation.
/// Immutable record containing validation status and optional expiration information.
/// </summary>
public sealed class LicenseValidationResult
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseValidationResult"/> class.
    /// </summary>
    /// <param name="isValid">Indicates whether the license is valid.</param>
    /// <param name="status">The validation status message.</param>
    /// <param name="message">A user-friendly message describing the validation result.</param>
    /// <param name="expiresAt">The expiration date, if applicable.</param>
    public LicenseValidationResult(bool isValid, string status, string message, DateTime? expiresAt = null)
    {
        // IsValid and IsExpired are independent: a result can be valid while its ExpiresAt is
        // already in the past.
        IsValid = isValid;
        // Status is a free-form string; the factory methods here use "valid" and "network_error",
        // and Failure passes in whatever status the caller gives.
        Status = status ?? throw new ArgumentNullException(nameof(status));
        Message = message ?? throw new ArgumentNullException(nameof(message));
        ExpiresAt = expiresAt;
    }
    
    /// <summary>
    /// Gets a value indicating whether the license is valid and usable.
    /// </summary>
    public bool IsValid { get; }
    
    /// <summary>
    /// Gets the validation status (e.g., "valid", "expired", "invalid", "network_error").
    /// </summary>
    public string Status { get; }
    
    /// <summary>
    /// Gets a user-friendly message describing the validation result.
    /// </summary>
    public string Message { get; }
    
    /// <summary>
    /// Gets the expiration date and time for the license, if available.
    /// </summary>
    public DateTime? ExpiresAt { get; }
    
    /// <summary>
    /// Gets a value indicating whether the license has an expiration date.
    /// </summary>
    public bool HasExpiration => ExpiresAt.HasValue;
    
    /// <summary>
    /// Gets a value indicating whether the license is expired.
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;
    
    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    /// <param name="message">Optional success message.</param>
    /// <param name="expiresAt">Optional expiration date.</param>
    /// <returns>A successful validation result.</returns>
    public static LicenseValidationResult Success(string message = "License is valid", DateTime? expiresAt = null)
    {
        // Success always sets IsValid to true, even when the supplied expiresAt has already
        // passed.
        return new LicenseValidationResult(true, "valid", message, expiresAt);
    }
    
    /// <summary>
    /// Creates a failed validation result.
    /// </summary>
    /// <param name="status">The failure status.</param>
    /// <param name="message">The failure message.</param>
    /// <returns>A failed validation result.</returns>
    public static LicenseValidationResult Failure(string status, string message)
    {
        // Failure results never carry an expiry date, so HasExpiration is false for them.
        return new LicenseValidationResult(false, status, message);
    }
    
    /// <summary>
    /// Creates a network error validation result.
    /// </summary>
    /// <param name="message">The network error message.</param>
    /// <returns>A network error validation result.</returns>
    public static LicenseValidationResult NetworkError(string message = "Unable to connect to license server")
    {
        // Reported as not valid, in the same way as any other failure; only the Status string
        // distinguishes a connection problem.
        return new LicenseValidationResult(false, "network_error", message);
    }
    
    /// <summary>
    /// Returns a string representation of the validation result.
    /// </summary>
    /// <returns>A formatted string with validation details.</returns>
    public override string ToString()
    {
        // Prints only the date part of the expiry, without a time or time-zone label.
        var expiryInfo = ExpiresAt.HasValue ? $", Expires: {ExpiresAt.Value:yyyy-MM-dd}" : "";
        return $"LicenseValidationResult: {(IsValid ? "Valid" : "Invalid")} - {Status} - {Message}{expiryInfo}";
    }
}
