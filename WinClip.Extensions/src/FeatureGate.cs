namespace WinClip.Extensions;

/// <summary>
/// Indicates whether premium features are available (licensed).
/// </summary>
public class FeatureGate
{
    /// <summary>Gets or sets whether premium features are available.</summary>
    public bool IsLicensed { get; set; }
}
