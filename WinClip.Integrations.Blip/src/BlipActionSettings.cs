namespace WinClip.Integrations.Blip;

/// <summary>
/// Configuration settings for the Blip action.
/// </summary>
public class BlipActionSettings
{
    /// <summary>
    /// Gets or sets whether to include source application metadata in the note.
    /// Default is true.
    /// </summary>
    public bool IncludeSourceApp { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to include source URL metadata in the note.
    /// Default is true.
    /// </summary>
    public bool IncludeSourceUrl { get; set; } = true;
}
