namespace WinClip.Extensions;

/// <summary>
/// Metadata about a discovered or loaded extension (plugin).
/// </summary>
public class ExtensionMetadata
{
    /// <summary>Unique identifier (e.g., "com.winclip.sentiment").</summary>
    public string Id { get; }

    /// <summary>Human-readable name.</summary>
    public string Name { get; }

    /// <summary>Version string (e.g., "1.0.0").</summary>
    public string Version { get; }

    /// <summary>Author or organization name.</summary>
    public string Author { get; }

    /// <summary>Short description.</summary>
    public string Description { get; }

    /// <summary>Full path to the extension's DLL file.</summary>
    public string DllPath { get; }

    /// <summary>The loaded assembly (null if not yet loaded).</summary>
    public System.Reflection.Assembly? LoadedAssembly { get; }

    /// <summary>Extension settings.</summary>
    public ExtensionSettings? Settings { get; }

    /// <summary>
    /// Stores values as given with no validation; null or empty strings pass through unchanged.
    /// </summary>
    public ExtensionMetadata(
        string id,
        string name,
        string version,
        string author,
        string description,
        string dllPath,
        System.Reflection.Assembly? loadedAssembly = null,
        ExtensionSettings? settings = null)
    {
        Id = id;
        Name = name;
        Version = version;
        Author = author;
        Description = description;
        DllPath = dllPath;
        // Stays null when the metadata comes from discovery only, before any assembly has been
        // loaded.
        LoadedAssembly = loadedAssembly;
        Settings = settings;
    }

    /// <summary>Creates metadata from an extension instance and DLL path.</summary>
    public static ExtensionMetadata FromExtension(
        IWinClipExtension extension,
        string dllPath,
        System.Reflection.Assembly? loadedAssembly = null,
        ExtensionSettings? settings = null)
    {
        // Copies the identity fields once; later changes to the extension's properties are not
        // reflected here.
        return new ExtensionMetadata(
            extension.Id,
            extension.Name,
            extension.Version,
            extension.Author,
            extension.Description,
            dllPath,
            loadedAssembly,
            settings);
    }
}
