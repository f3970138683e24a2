namespace WinClip.Actions;

/// <summary>
/// Context information passed to actions during execution.
/// </summary>
public class ActionContext
{
    /// <summary>
    /// The application where text was selected (e.g., "chrome", "notepad").
    /// </summary>
    public string? SourceApp { get; set; }

    /// <summary>
    /// The URL if selection was from a browser.
    /// </summary>
    public string? SourceUrl { get; set; }
}
