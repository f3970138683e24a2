namespace WinClip.Extensions;

/// <summary>
/// Public interface for WinClip extensions.
/// </summary>
public interface IWinClipExtension
{
    /// <summary>Extension unique identifier.</summary>
    string Id { get; }

    /// <summary>Display name shown in UI and context menu.</summary>
    string Name { get; }

    /// <summary>Short description of the extension's function.</summary>
    string Description { get; }

    /// <summary>Semantic version (e.g., "1.0.0").</summary>
    string Version { get; }

    /// <summary>Author or organization name.</summary>
    string Author { get; }

    /// <summary>Icon resource name (e.g., an embedded resource or file name).</summary>
    string IconName { get; }

    /// <summary>
    /// Initialize the extension. Called once after loading.
    /// </summary>
    /// <param name="settings">Key-value settings.</param>
    Task InitializeAsync(Dictionary<string, object> settings);

    /// <summary>
    /// Execute the extension's main function on selected text.
    /// </summary>
    /// <param name="selectedText">The selected text.</param>
    /// <returns>Result with output text or error.</returns>
    Task<ExtensionResult> ExecuteAsync(string selectedText);

    /// <summary>Returns the configurable settings schema (for UI generation).</summary>
    Dictionary<string, SettingDefinition> GetSettingsSchema();
}

/// <summary>Result returned by an extension's ExecuteAsync.</summary>
public class ExtensionResult
{
    /// <summary>Whether the execution succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Output text (replaces or augments the original selection).</summary>
    public string? ResultText { get; set; }

    /// <summary>Error message if Success is false.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Additional metadata.</summary>
    public Dictionary<string, object>? Metadata { get; set; }
}
