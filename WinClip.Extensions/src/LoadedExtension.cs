/*
 * Holds the outcome of loading one extension: manifest, entry instance, created actions, folder
 * and any error text, and owns the assembly load context so that disposing the extension also
 * releases it.
 */
using System.Runtime.Loader;
using WinClip.Actions;

namespace WinClip.Extensions;

/// <summary>Represents a fully loaded extension with its instance and actions.</summary>
public sealed class LoadedExtension : IDisposable
{
    private readonly AssemblyLoadContext? _loadContext;

    public ExtensionManifest Manifest { get; }
    public IExtension Instance { get; }
    public IReadOnlyList<IAction> Actions { get; }
    public bool IsEnabled { get; set; }
    public string? LoadError { get; }
    /// <summary>Directory where the extension files reside.</summary>
    public string Directory { get; }

    public LoadedExtension(
        ExtensionManifest manifest,
        IExtension instance,
        IReadOnlyList<IAction> actions,
        string directory,
        AssemblyLoadContext? loadContext = null,
        bool isEnabled = true,
        string? loadError = null)
    {
        Manifest = manifest;
        Instance = instance;
        Actions = actions;
        Directory = directory;
        _loadContext = loadContext;
        IsEnabled = isEnabled;
        LoadError = loadError;
    }

    /// <summary>
    /// An extension whose assembly loaded but that produced no actions also counts as not loaded.
    /// </summary>
    public bool IsLoaded => LoadError == null && Actions.Count > 0;

    public void Dispose()
    {
        // The instance is disposed before its context is unloaded, because its code lives in that
        // context.
        Instance?.Dispose();
        _loadContext?.Unload();
    }
}
