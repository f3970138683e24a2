using WinClip.Core.Services;

namespace WinClip.Services;

/// <summary>
/// The action names each <see cref="ActionProfile"/> enables, in the names Program.cs registers.
/// "Copy" is always on.
/// </summary>
public static class ActionProfilePresets
{
    /// <summary>The general-purpose core set.</summary>
    private static readonly string[] Essentials =
    {
        "Copy", "Web Search", "Define", "Translate", "Open URL", "Email", "Word Count",
        "UPPERCASE", "lowercase", "Title Case", "Clipboard History", "Save Snippet",
    };

    /// <summary>Turning copied data into JSON, request-ready and code-ready text.</summary>
    private static readonly string[] Developer =
    {
        "Copy", "JSON Prettify", "JSON Minify", "CSV ↔ JSON", "URL Encode", "URL Decode",
        "Base64 Encode", "Base64 Decode", "Hash SHA256", "Timestamp Convert", "Number Base Convert",
        "Regex Replace", "camelCase", "PascalCase", "snake_case", "kebab-case",
    };

    /// <summary>Markdown tables and plain text from Markdown, plus the writing aids.</summary>
    private static readonly string[] Writer =
    {
        "Copy", "Markdown Table", "Strip Markdown", "Word Count", "Text Statistics", "Title Case",
        "Wrap Lines (80 cols)", "Unwrap to Single Line", "Check Grammar", "Rephrase", "Summarize",
    };

    public static IReadOnlyList<string> GetPresetActions(ActionProfile profile) => profile switch
    {
        ActionProfile.Essentials => Essentials,
        ActionProfile.Developer => Developer,
        ActionProfile.Writer => Writer,
        ActionProfile.All => Essentials.Concat(Developer).Concat(Writer).Distinct().ToList(),
        // Custom is the user's own selection; it has no preset.
        _ => Array.Empty<string>(),
    };

    /// <summary>The list a profile saves as EnabledActions: "All" includes every registered action.</summary>
    public static List<string> EnabledActionsFor(ActionProfile profile, IActionRegistry? registry)
        => profile == ActionProfile.All && registry is not null
            ? registry.GetAllActions().Select(a => a.Name).ToList()
            : GetPresetActions(profile).ToList();
}
