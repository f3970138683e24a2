/*
 * Finds extensions by scanning the subfolders of a directory for a plugin.json, then loads one
 * manifest's entry assembly into its own collectible load context, creating its IExtension and
 * declared actions. DiscoverExtensions runs first and returns only manifests that parse and pass
 * IsValid; LoadExtension is then called per manifest. Load failures do not throw to the caller but
 * come back as a LoadedExtension with error text and no actions.
 */
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;
using WinClip.Actions;

namespace WinClip.Extensions;

/// <summary>
/// Discovers and loads extensions from an extensions directory, one folder with a plugin.json each.
/// </summary>
public class PluginLoader
{
    private readonly ILogger _logger;

    public PluginLoader(ILogger<PluginLoader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Discovers extension directories (each with a plugin.json manifest).
    /// </summary>
    public IReadOnlyList<ExtensionManifest> DiscoverExtensions(string extensionsDirectory)
    {
        var manifests = new List<ExtensionManifest>();

        // A missing directory is not an error; the caller just gets an empty list.
        if (!Directory.Exists(extensionsDirectory))
        {
            _logger.LogDebug("Extensions directory does not exist: {Dir}", extensionsDirectory);
            return manifests;
        }

        // Only direct subfolders are scanned, and each yields at most one manifest.
        foreach (var dir in Directory.GetDirectories(extensionsDirectory))
        {
            var manifestPath = Path.Combine(dir, "plugin.json");
            if (!File.Exists(manifestPath))
            {
                _logger.LogDebug("No plugin.json in {Dir}, skipping", dir);
                continue;
            }

            // A manifest that fails to parse is logged and skipped, so one bad folder does not
            // stop discovery of the rest.
            try
            {
                var manifest = ExtensionManifest.LoadFrom(manifestPath);
                if (manifest.IsValid())
                {
                    manifests.Add(manifest);
                    _logger.LogInformation("Discovered extension: {Name} ({Id}) v{Version}",
                        manifest.Name, manifest.Id, manifest.Version);
                }
                else
                {
                    _logger.LogWarning("Invalid manifest in {Dir}: missing required fields", dir);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read manifest from {Path}", manifestPath);
            }
        }

        return manifests;
    }

    /// <summary>
    /// Loads an extension assembly and instantiates its IExtension and actions.
    /// </summary>
    public LoadedExtension LoadExtension(
        ExtensionManifest manifest,
        string extensionDirectory,
        ExtensionContext context)
    {
        var entryPath = Path.Combine(extensionDirectory, manifest.EntryAssembly);

        // A missing entry file gives an error result with no instance and no actions, so its
        // IsLoaded is false.
        if (!File.Exists(entryPath))
        {
            var error = $"Entry assembly not found: {entryPath}";
            _logger.LogError(error);
            return new LoadedExtension(
                manifest, null!, Array.Empty<IAction>(), extensionDirectory, null, true, error);
        }

        AssemblyLoadContext? loadContext = null;
        try
        {
            // Create collectible ALC for hot-reload support
            loadContext = new AssemblyLoadContext(manifest.Id, isCollectible: true);
            var assembly = loadContext.LoadFromAssemblyPath(Path.GetFullPath(entryPath));

            // Find and instantiate the IExtension implementation
            var extensionType = assembly.GetTypes()
                .FirstOrDefault(t => typeof(IExtension).IsAssignableFrom(t) && !t.IsAbstract);

            // The first concrete type implementing IExtension is used; if there is none, the
            // instance stays null and loading still goes on to the actions.
            IExtension? extensionInstance = null;
            if (extensionType != null)
            {
                // CreateInstance needs a public parameterless constructor; if it throws, the catch
                // below turns that into an error result.
                extensionInstance = (IExtension?)Activator.CreateInstance(extensionType);
                // Initialization runs on a thread pool thread and is waited on here, so its
                // exceptions reach the catch below and fail the whole load.
                if (extensionInstance != null)
                {
                    // Run initialization synchronously (outside async context)
                    Task.Run(() => extensionInstance.InitializeAsync(context)).GetAwaiter().GetResult();
                }
            }

            // Find and instantiate declared actions
            var loadedActions = new List<IAction>();
            // Action types are looked up by the full names the manifest lists; a missing,
            // non-IAction or uncreatable type is skipped rather than failing the load.
            foreach (var actionManifest in manifest.Actions)
            {
                var actionType = assembly.GetType(actionManifest.TypeName);
                if (actionType == null)
                {
                    _logger.LogWarning("Action type {Type} not found in {Assembly}",
                        actionManifest.TypeName, manifest.EntryAssembly);
                    continue;
                }

                if (!typeof(IAction).IsAssignableFrom(actionType))
                {
                    _logger.LogWarning("Type {Type} does not implement IAction", actionManifest.TypeName);
                    continue;
                }

                var actionInstance = (IAction?)Activator.CreateInstance(actionType);
                if (actionInstance == null)
                    continue;

                loadedActions.Add(actionInstance);
                _logger.LogInformation("Loaded action: {Name} from {Extension}",
                    actionInstance.Name, manifest.Name);
            }

            // The load context passes to the result, which unloads it on Dispose.
            return new LoadedExtension(
                manifest, extensionInstance!, loadedActions, extensionDirectory, loadContext);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load extension {Id}", manifest.Id);
            // The load context created in the try is unloaded here, so the failed assembly and its
            // file are released.
            loadContext?.Unload();
            return new LoadedExtension(
                manifest, null!, Array.Empty<IAction>(), extensionDirectory, null, true, ex.Message);
        }
    }
}
