namespace WinClip.Services;

/// <summary>
/// Named preset for action selection groups.
/// </summary>
public enum ActionProfile
{
    /// <summary>Maps to the current Core action set.</summary>
    Essentials,

    /// <summary>Maps to PasteAsJson, PasteAsCurl, and PasteAsSql.</summary>
    Developer,

    /// <summary>Maps to PasteAsMarkdownTable and PasteAsMarkdown.</summary>
    Writer,

    /// <summary>Maps to the union of the three placeholder profile sets.</summary>
    All,

    /// <summary>Read-only composed profile used only for export.</summary>
    Custom
}
