using Microsoft.Extensions.Logging.Abstractions;
using WinClip.Core.Services;
using WinClip.Extensions;
using Xunit;

namespace WinClip.Tests;

public class ExtensionTests
{
    /// <summary>
    /// Built sample extension in the test output; each plugin folder gets its own copy.
    /// </summary>
    private static readonly string SampleDll = Path.Combine(AppContext.BaseDirectory, "SampleExtension.dll");

    private static string AddPlugin(string root, string folder, string manifestJson)
    {
        var dir = Path.Combine(root, folder);
        Directory.CreateDirectory(dir);
        File.Copy(SampleDll, Path.Combine(dir, "SampleExtension.dll"));
        File.WriteAllText(Path.Combine(dir, "plugin.json"), manifestJson);
        return dir;
    }

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON, so {{id}} is the only interpolation.
    /// </summary>
    private static string Manifest(string id) =>
        $$"""{ "id": "{{id}}", "name": "Sample", "version": "1.0.0", "entryAssembly": "SampleExtension.dll", "actions": [ { "typeName": "SampleExtension.ReverseAction" } ] }""";

    private static (PluginManager, ActionRegistry) NewManager()
    {
        var registry = new ActionRegistry();
        var manager = new PluginManager(new PluginLoader(NullLogger<PluginLoader>.Instance), registry, new FeatureGate(),
            NullLogger<PluginManager>.Instance, NullLoggerFactory.Instance, TestEnvironment.Config());
        return (manager, registry);
    }

    [Fact]
    public async Task Extension_folder_is_loaded_into_the_registry_and_can_be_disabled_and_enabled()
    {
        var root = TestEnvironment.NewTempDir();
        AddPlugin(root, "sample", Manifest("sample.reverse"));
        var (manager, registry) = NewManager();

        manager.LoadExtensionsFrom(root);

        var action = registry.GetAction("Reverse Text");
        Assert.NotNull(action);
        Assert.Equal("cba", (await action!.ExecuteAsync("abc")).Message);
        // Loading lets the extension write under extensions/<id>/data in the app data folder; this
        // marker file shows its initialisation ran.
        Assert.True(File.Exists(Path.Combine(TestEnvironment.AppDataFolder, "extensions", "sample.reverse", "data", "initialized.txt")));

        Assert.True(manager.DisableExtension("sample.reverse"));
        Assert.Null(registry.GetAction("Reverse Text"));
        Assert.True(manager.EnableExtension("sample.reverse"));
        Assert.NotNull(registry.GetAction("Reverse Text"));
        // An unknown id is reported as false rather than throwing.
        Assert.False(manager.DisableExtension("unknown"));
        manager.Dispose();
    }

    [Fact]
    public void Bad_manifests_are_skipped_and_a_duplicate_action_name_is_registered_once()
    {
        var root = TestEnvironment.NewTempDir();
        // The a–d prefixes give the folders a fixed name order, which the expected Extensions
        // order below follows.
        AddPlugin(root, "a-corrupt", "{ not json");
        // This is valid JSON but has no entry assembly or actions, so it is dropped and not
        // listed.
        AddPlugin(root, "b-invalid", """{ "id": "no.entry", "name": "x", "version": "1" }""");
        AddPlugin(root, "c-first", Manifest("first"));
        AddPlugin(root, "d-second", Manifest("second"));
        var (manager, registry) = NewManager();

        manager.LoadExtensionsFrom(root);

        Assert.Equal(new[] { "first", "second" }, manager.Extensions.Select(e => e.Manifest.Id));
        Assert.All(manager.Extensions, e => Assert.True(e.IsLoaded));
        // Both extensions supply the same ReverseAction. The second registration of its name is
        // skipped, yet that extension still counts as loaded.
        Assert.Single(registry.GetAllActions());
        manager.Dispose();
    }

    [Fact]
    public void Missing_entry_assembly_is_reported_as_a_load_error()
    {
        var root = TestEnvironment.NewTempDir();
        var dir = AddPlugin(root, "sample", Manifest("sample.missing"));
        File.Delete(Path.Combine(dir, "SampleExtension.dll"));
        var (manager, registry) = NewManager();

        manager.LoadExtensionsFrom(root);

        var ext = Assert.Single(manager.Extensions);
        Assert.False(ext.IsLoaded);
        // A missing DLL keeps the extension listed with its error, unlike a bad manifest, which is
        // not listed at all.
        Assert.Contains("Entry assembly not found", ext.LoadError);
        Assert.Empty(registry.GetAllActions());
    }

    [Fact]
    public void Extension_setting_falls_back_for_a_missing_or_unconvertible_int()
    {
        var settings = new ExtensionSettings(new() { ["count"] = "abc", ["limit"] = "42" });

        // A missing key and a value that doesn't parse as int both give the default.
        Assert.Equal(7, settings.GetOrDefault("missing", 7));
        Assert.Equal(7, settings.GetOrDefault("count", 7));
        Assert.Equal(42, settings.GetOrDefault("limit", 7));
    }

    [Fact]
    public void Registry_keeps_registration_order_and_refuses_a_second_action_of_the_same_name()
    {
        var registry = new ActionRegistry();
        var search = new WinClip.Actions.WebSearchAction(new WinClip.Actions.BrowserService(), TestEnvironment.Config());
        var history = new WinClip.Actions.ClipboardHistoryAction(new WinClip.Actions.ClipboardHistory());
        registry.RegisterAction(search);
        registry.RegisterAction(history);

        // Registering the same name again throws rather than replacing, and the original order is
        // kept.
        Assert.Throws<InvalidOperationException>(() => registry.RegisterAction(search));
        Assert.Equal(new[] { "Web Search", "Clipboard History" }, registry.GetAllActions().Select(a => a.Name));
        registry.UnregisterAction("Web Search");
        Assert.Null(registry.GetAction("Web Search"));
        Assert.Same(history, registry.GetAction("Clipboard History"));
    }
}
