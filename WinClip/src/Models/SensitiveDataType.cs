namespace WinClip.Models;

/// <summary>
/// Kinds of sensitive data that can be recognized in clipboard content.
/// </summary>
public enum SensitiveDataType
{
    /// <summary>No sensitive data.</summary>
    None,

    /// <summary>A password.</summary>
    Password,

    /// <summary>A credit card number.</summary>
    CreditCard,

    /// <summary>A social security number.</summary>
    SSN,

    /// <summary>An API key.</summary>
    APIKey,

    /// <summary>A JSON Web Token.</summary>
    JWT,

    /// <summary>An AWS access key.</summary>
    AWSKey,

    /// <summary>A private key.</summary>
    PrivateKey,

    /// <summary>Other sensitive data.</summary>
    Generic
}
