using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WinClip.Actions;
using WinClip.Core.Services;

namespace WinClip.Extensions;

/// <summary>
/// Manages extension lifecycle: discovery, loading, enable/disable.
/// </summary>
public class PluginManager : IDisposable
{
    private readonly PluginLoader _loader;
    private readonly IActionRegistry _actionRegistry;
    private readonly ILogger<PluginManager> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IConfiguration _configuration;
    private readonly List<LoadedExtension> _extensions = new();

    public PluginManager(
        PluginLoader loader,
        IActionRegistry actionRegistry,
        FeatureGate featureGate,
        ILogger<PluginManager> logger,
        ILoggerFactory loggerFactory,
        IConfiguration configuration)
    {
        _loader = loader;
        _actionRegistry = actionRegistry;
        _logger = logger;
        _loggerFactory = loggerFactory;
        _configuration = configuration;
    }

    /// <summary>All loaded extensions (enabled and disabled).</summary>
    public IReadOnlyList<LoadedExtension> Extensions => _extensions;

    /// <summary>
    /// Loads all extensions from the specified plugins directory.
    /// </summary>
    public void LoadExtensionsFrom(string extensionsDirectory)
    {
        var manifests = _loader.DiscoverExtensions(extensionsDirectory);

        foreach (var manifest in manifests)
        {
            // Determine extension directory
            var extensionDir = Path.Combine(extensionsDirectory, manifest.Id);
            // Prefers a folder named after the id; otherwise scans for the folder whose manifest
            // has the same id, keeping the id-named path if none matches.
            if (!Directory.Exists(extensionDir))
            {
                // Fall back to finding directory by searching for manifest path
                extensionDir = Directory.GetDirectories(extensionsDirectory)
                    .FirstOrDefault(d => File.Exists(Path.Combine(d, "plugin.json")) &&
                        ManifestIdOf(d) == manifest.Id)
                    ?? extensionDir;
            }

            // Creates the data folder before loading so InitializeAsync can use it straight away.
            var context = CreateContext(manifest);

            var loaded = _loader.LoadExtension(manifest, extensionDir, context);
            // Added even on failure so the load error stays visible in Extensions.
            _extensions.Add(loaded);

            // Register actions from successfully loaded extensions
            if (loaded.IsEnabled && loaded.IsLoaded)
            {
                foreach (var action in loaded.Actions)
                {
                    try
                    {
                        _actionRegistry.RegisterAction(action);
                    }
                    catch (InvalidOperationException)
                    {
                        _logger.LogWarning("Action {Name} already registered, skipping", action.Name);
                    }
                }
            }
        }

        _logger.LogInformation("Loaded {Count} extensions ({Active} active)",
            _extensions.Count, _extensions.Count(e => e.IsEnabled && e.IsLoaded));
    }

    /// <summary>Registers a built-in action (not from an extension DLL).</summary>
    public void RegisterBuiltInAction(IAction action)
    {
        _actionRegistry.RegisterAction(action);
    }

    /// <summary>Enables an extension by id.</summary>
    public bool EnableExtension(string extensionId)
    {
        var ext = _extensions.FirstOrDefault(e => e.Manifest.Id == extensionId);
        if (ext == null) return false;
        ext.IsEnabled = true;
        // Registers every action again; ones already present are ignored through the caught
        // exception.
        foreach (var a in ext.Actions)
        {
            // Registration is attempted even when the extension failed to load, in which case
            // Actions is empty.
            try { _actionRegistry.RegisterAction(a); }
            catch (InvalidOperationException) { /* already registered */ }
        }
        return true;
    }

    /// <summary>Disables an extension by id.</summary>
    public bool DisableExtension(string extensionId)
    {
        var ext = _extensions.FirstOrDefault(e => e.Manifest.Id == extensionId);
        if (ext == null) return false;
        ext.IsEnabled = false;
        foreach (var a in ext.Actions)
            _actionRegistry.UnregisterAction(a.Name);
        return true;
    }

    /// <summary>
    /// The id in a folder's plugin.json, or null when it can't be read, so a corrupt manifest in
    /// another folder does not stop this extension from loading.
    /// </summary>
    private static string? ManifestIdOf(string directory)
    {
        try { return ExtensionManifest.LoadFrom(Path.Combine(directory, "plugin.json")).Id; }
        catch (Exception) { return null; }
    }

    private ExtensionContext CreateContext(ExtensionManifest manifest)
    {
        // For example, id "com.winclip.sentiment" gets its data under the user's AppData path in
        // WinClip\extensions\com.winclip.sentiment\data.
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WinClip", "extensions", manifest.Id, "data");
        Directory.CreateDirectory(dataDir);

        // The logger category is the extension id, so each extension's log lines can be filtered
        // separately.
        var logger = _loggerFactory.CreateLogger(manifest.Id);
        return new ExtensionContext(logger, dataDir, _configuration);
    }

    /// <summary>
    /// Disposes every extension, unloading collectible contexts, then clears the list so a second
    /// call does nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var ext in _extensions)
        {
            ext.Dispose();
        }
        _extensions.Clear();
    }
}
