namespace WinClip.Extensions;

/// <summary>An action an extension declares in plugin.json.</summary>
public sealed class ExtensionActionManifest
{
    /// <summary>Namespace-qualified name of a type in the entry assembly that implements IAction.</summary>
    public string TypeName { get; set; } = string.Empty;
}
