namespace WinClip.Integrations.Blip;

/// <summary>
/// Represents a note to be sent to Blip via IPC.
/// The structure matches Blip's expected IPC payload format.
/// </summary>
public class BlipNoteRequest
{
    /// <summary>
    /// Gets or sets the note content/text to send to Blip.
    /// This is the primary text that will be added as a note.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the source application that originated the text (optional metadata).
    /// Examples: "Chrome", "VS Code", "Windows Explorer"
    /// Blip will include this as metadata in the note.
    /// </summary>
    public string? SourceApp { get; set; }

    /// <summary>
    /// Gets or sets the source URL or document path where the text was captured from (optional metadata).
    /// If the text came from a web page, this would be the URL.
    /// If it came from a text editor, this could be the document path.
    /// </summary>
    public string? SourceUrl { get; set; }
}
