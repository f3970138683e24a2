using System.Text.Json;
using WinClip.Actions.Chains;
using WinClip.Services;
using Xunit;

namespace WinClip.Tests;

/// <summary>settings.json in the temporary application-data folder.</summary>
public class SettingsTests
{
    private static string SettingsPath => Path.Combine(TestEnvironment.AppDataFolder, "settings.json");

    public SettingsTests()
    {
        // SettingsManager uses the app data folder, so each test starts from no file.
        if (Directory.Exists(TestEnvironment.AppDataFolder)) Directory.Delete(TestEnvironment.AppDataFolder, true);
    }

    [Fact]
    public void Settings_round_trip_through_settings_json()
    {
        var settings = new SettingsManager();
        settings.Theme = WinClip.UI.PopupThemeKind.Light;
        settings.Paused = true;
        settings.EnabledActions = new List<string> { "Copy", "Web Search" };
        settings.IncrementActionUsage("Web Search");
        settings.IncrementActionUsage("Web Search");
        settings.AIApiKey = "sk-test";

        // A second manager sees only what reached disk, so this shows each setter saves without an
        // explicit call.
        var reloaded = new SettingsManager();

        Assert.Equal(WinClip.UI.PopupThemeKind.Light, reloaded.Theme);
        Assert.True(reloaded.Paused);
        Assert.Equal(new[] { "Copy", "Web Search" }, reloaded.EnabledActions);
        Assert.Equal(2, reloaded.GetActionInvocationCounts()["Web Search"]);
        Assert.Equal("sk-test", reloaded.AIApiKey);
        // The enum is written by name, under a camelCase key.
        Assert.Contains("\"theme\": \"Light\"", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void Backup_is_used_when_the_main_file_is_corrupt_and_defaults_when_both_are()
    {
        // Saving also leaves settings.json.backup, which the corrupt main file falls back to.
        new SettingsManager { SoundEnabled = false };
        File.WriteAllText(SettingsPath, "{ corrupt");

        Assert.False(new SettingsManager().SoundEnabled);

        File.WriteAllText(SettingsPath, "{ corrupt");
        // A backup that parses but isn't an object counts as corrupt too, so defaults apply, and
        // there sound is on.
        File.WriteAllText(SettingsPath + ".backup", "[]");
        Assert.True(new SettingsManager().SoundEnabled);
    }

    [Fact]
    public void Pins_toggle_and_keep_only_the_newest_three()
    {
        var settings = new SettingsManager();
        foreach (var name in new[] { "A", "B", "C" }) Assert.True(settings.TogglePinnedAction(name));

        // A fourth pin drops the oldest, A, with the newest first.
        Assert.True(settings.TogglePinnedAction("D"));
        Assert.Equal(new[] { "D", "C", "B" }, settings.GetPinnedActionIds());
        Assert.False(settings.TogglePinnedAction("C"));
        // Unpinning returns false, and so does a blank name.
        Assert.False(settings.TogglePinnedAction(" "));
        Assert.Equal(new[] { "D", "B" }, new SettingsManager().GetPinnedActionIds());
    }

    [Fact]
    public void Excluded_process_names_are_stored_once_in_lower_case()
    {
        var settings = new SettingsManager();
        settings.AddExcludedProcess("KeePass");
        // Names are lower-cased, so a case variant is a duplicate and removal matches any case.
        settings.AddExcludedProcess("keepass");
        settings.AddExcludedProcess("Code");
        settings.RemoveExcludedProcess("CODE");

        Assert.Equal(new[] { "keepass" }, new SettingsManager().ExcludedProcesses);
    }

    [Fact]
    public void Action_chains_are_read_from_settings_json()
    {
        Directory.CreateDirectory(TestEnvironment.AppDataFolder);
        File.WriteAllText(SettingsPath, """{ "actionChains": [ { "name": "Clean JSON", "actionIds": [ "Remove Blank Lines", "JSON Minify" ] } ] }""");

        var chain = Assert.Single(new SettingsManager().GetActionChains());

        Assert.Equal("Clean JSON", chain.Name);
        Assert.Equal(new[] { "Remove Blank Lines", "JSON Minify" }, chain.ActionIds);
        // The resolver is a stub here; only the description, which joins the ids with an arrow, is
        // checked.
        Assert.Equal("Chain: Remove Blank Lines → JSON Minify", new ChainAction(chain, _ => null).Description);
    }

    [Fact]
    public void Protected_secret_that_cannot_be_decrypted_reads_as_unset()
    {
        Directory.CreateDirectory(TestEnvironment.AppDataFolder);
        // The dpapi: prefix marks a protected value. One that can't be decrypted reads as null,
        // and the other settings in the file still load.
        File.WriteAllText(SettingsPath, """{ "aiApiKey": "dpapi:AAAA", "aiProvider": "openai" }""");

        var settings = new SettingsManager();

        Assert.Null(settings.AIApiKey);
        Assert.Equal("openai", settings.AIProvider);
    }

    [Fact]
    public void AI_settings_are_written_into_appsettings_json_beside_the_program()
    {
        var appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // Other sections must survive the sync; only AI is rewritten.
        File.WriteAllText(appSettings, """{ "WebSearch": { "DefaultSearchEngine": "Bing" }, "AI": { "OpenAI": { "ApiKey": "old" } } }""");
        try
        {
            var settings = new SettingsManager { AIProvider = "ollama", AIEndpoint = "http://127.0.0.1:11434", AIModel = "tiny" };

            settings.SyncAISettingsToAppSettings();

            using var json = JsonDocument.Parse(File.ReadAllText(appSettings));
            var ai = json.RootElement.GetProperty("AI");
            Assert.Equal("ollama", ai.GetProperty("Provider").GetString());
            Assert.Equal("http://127.0.0.1:11434", ai.GetProperty("Ollama").GetProperty("Endpoint").GetString());
            Assert.Equal("tiny", ai.GetProperty("Ollama").GetProperty("Model").GetString());
            // The AI section is rebuilt for the chosen provider, so the earlier OpenAI entry is
            // gone.
            Assert.False(ai.TryGetProperty("OpenAI", out _));
            Assert.Equal("Bing", json.RootElement.GetProperty("WebSearch").GetProperty("DefaultSearchEngine").GetString());
        }
        finally
        {
            // The file sits beside the test binaries, so it is removed to keep other tests from
            // reading it.
            File.Delete(appSettings);
        }
    }
}
