using System.Text.Json;

namespace WinClip.Extensions;

/// <summary>
/// An extension's plugin.json: who it is, which assembly to load and which action types to create.
/// </summary>
public sealed class ExtensionManifest
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>File name of the extension's assembly, relative to its folder.</summary>
    public string EntryAssembly { get; set; } = string.Empty;
    public List<ExtensionActionManifest> Actions { get; set; } = new();

    /// <summary>Reads a manifest; a file that is not a JSON object throws.</summary>
    public static ExtensionManifest LoadFrom(string path)
        => JsonSerializer.Deserialize<ExtensionManifest>(File.ReadAllText(path), JsonOptions)
           ?? throw new InvalidDataException($"Empty manifest: {path}");

    /// <summary>True when every field the loader needs is present.</summary>
    public bool IsValid()
        => !string.IsNullOrWhiteSpace(Id)
           && !string.IsNullOrWhiteSpace(Name)
           && !string.IsNullOrWhiteSpace(Version)
           && !string.IsNullOrWhiteSpace(EntryAssembly)
           && Actions.All(a => !string.IsNullOrWhiteSpace(a.TypeName));
}
