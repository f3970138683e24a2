/*
 * Builds a generic host whose container holds the app's shared singletons, then uses that
 * container to finish startup in a fixed order. The license is restored, user AI settings are
 * written into appsettings.json and configuration is reloaded, and extensions are loaded from the
 * AppData folder. Built-in, AI, integration and user-defined chain actions are then handed to the
 * single PluginManager, and App is run. The reload comes before the AI service is first resolved
 * here, so its provider choice reflects the synced settings.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WinClip.Services;
using WinClip.Actions;
using WinClip.Actions.AI;
using WinClip.Actions.Chains;
using WinClip.Extensions;
using WinClip.Integrations.Blip;

namespace WinClip;

public class Program
{
    /// <summary>
    /// The main thread runs in a single-threaded apartment, which the Windows clipboard and many
    /// Windows UI APIs require.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The default builder loads appsettings.json, environment variables and command-line args
        // into IConfiguration, which the AI factory and several actions read below.
        var host = Host.CreateDefaultBuilder(args)
            // appsettings.json is read beside the program, where SyncAISettingsToAppSettings writes it,
            // whatever folder Windows starts the program in.
            .UseContentRoot(AppContext.BaseDirectory)
            .ConfigureServices((context, services) =>
            {
                // Register App first (singleton by default)
                services.AddSingleton<App>();
                
                // Core services (registered as Singleton by default)
                services.AddSingleton<ISelectionMonitorService, SelectionMonitorService>();
                // Register ActionRegistry as the shared implementation for Core.IActionRegistry
                services.AddSingleton<WinClip.Core.Services.IActionRegistry, WinClip.Core.Services.ActionRegistry>();
                services.AddSingleton<FeatureGate>();
                
                // Extension framework
                services.AddSingleton<PluginLoader>();
                // PluginManager is a singleton, so the instance resolved later in Main, which
                // receives extensions and every built-in action, is the one other services get.
                services.AddSingleton<PluginManager>();
                
                // Update service (singleton for shared state)
                services.AddSingleton<IUpdateService, UpdateService>();
                
                // Settings manager
                services.AddSingleton<SettingsManager>();

                // Global hotkey service
                services.AddSingleton<GlobalHotkeyService>();

                // Local AI provider detector (Ollama / LM Studio)
                services.AddSingleton<LocalAIProviderDetector>();

                // Anonymous feature-usage telemetry (privacy-respecting, user-controlled)
                services.AddSingleton<TelemetryClient>();
                
                // Browser service
                services.AddSingleton<IBrowserService, BrowserService>();

                // Service integrations
                services.AddSingleton<IBlipDetector, BlipDetector>();
                services.AddSingleton<IBlipCommunicator, BlipCommunicator>();

                // License (file-based). Program.Main calls RestoreFromSettings() afterwards
                // so settings.json is honored too.
                services.AddSingleton<ILicenseManager, LicenseFileManager>();

                // Clipboard history and snippets stores
                var clipboardHistoryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WinClip", "clipboard-history.json");
                // The factory runs on first resolution, not at registration, so it reads
                // HistoryMaxEntries from the already-constructed SettingsManager.
                services.AddSingleton<ClipboardHistory>(sp =>
                {
                    var settings = sp.GetRequiredService<SettingsManager>();
                    // A non-positive setting falls back to 100: 0 or -5 gives 100, while 250 is
                    // kept as 250.
                    var maxEntries = settings.HistoryMaxEntries > 0 ? settings.HistoryMaxEntries : 100;
                    return new ClipboardHistory(maxEntries, clipboardHistoryPath);
                });
                // Like the other stores, these files sit under the roaming AppData folder in a
                // WinClip subfolder.
                var pinnedHistoryPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WinClip", "pinned-history.json");
                // The store is built right here, before the host exists, so its constructor runs
                // even if nothing ever resolves it; the container does not dispose instances it
                // did not create.
                services.AddSingleton(new PinnedHistoryStore(pinnedHistoryPath));

                var snippetsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WinClip", "snippets.json");
                // SnippetStore is also created eagerly during registration, unlike
                // ClipboardHistory, which waits for its factory.
                services.AddSingleton(new SnippetStore(snippetsPath));

                // AI service selection: use factory to select implementation based on configuration
                services.AddSingleton<IAIService>(sp =>
                {
                    // The factory runs once, on first resolution, so the chosen implementation is
                    // fixed for the rest of the process.
                    var config = sp.GetRequiredService<IConfiguration>();
                    // Lowercasing makes the match case-insensitive: "Ollama" and "OLLAMA" both
                    // select OllamaService, and a missing key gives null, which falls to the
                    // default branch.
                    var provider = config["AI:Provider"]?.ToLowerInvariant();
                    // Unknown or absent providers fall through to a detection chain checked in
                    // order; for example, an empty Ollama endpoint with an LMStudio endpoint set
                    // yields LMStudioService, and nothing set yields OpenAIService.
                    return provider switch
                    {
                        "ollama" => new OllamaService(config),
                        "lmstudio" => new LMStudioService(config),
                        "claude" => new ClaudeService(config),
                        "openai" => new OpenAIService(config),

                        // Fallback detection
                        _ => !string.IsNullOrWhiteSpace(config["AI:Ollama:Endpoint"]) ? new OllamaService(config) :
                             !string.IsNullOrWhiteSpace(config["AI:LMStudio:Endpoint"]) ? new LMStudioService(config) :
                             !string.IsNullOrWhiteSpace(config["AI:Claude:ApiKey"]) ? new ClaudeService(config) :
                             new OpenAIService(config)
                    };
                });

                // Logging
                services.AddLogging(builder =>
                {
                    // Log output goes to three sinks: console, debugger output and the file logger
                    // provider.
                    builder.AddConsole();
                    builder.AddDebug();
                    builder.AddProvider(new FileLoggerProvider());
                    // Debug is the lowest level let through, subject to any category filters
                    // configuration adds.
                    builder.SetMinimumLevel(LogLevel.Debug);
                });
            })
            .Build();

        // Register built-in actions (must be after services are built)
        var logger = host.Services.GetRequiredService<ILogger<Program>>();

        // Restore the license from settings.json.
        host.Services.GetRequiredService<ILicenseManager>().RestoreFromSettings();

        // Migrate user's SettingsManager AI configuration into appsettings.json and reload configuration
        var settings = host.Services.GetRequiredService<SettingsManager>();
        // Syncing happens only when the user picked a provider in settings; otherwise
        // appsettings.json is left as it is.
        if (!string.IsNullOrWhiteSpace(settings.AIProvider))
        {
            // The sync writes appsettings.json, and the reload makes IConfiguration re-read it; if
            // the cast to IConfigurationRoot fails, the reload is skipped without error.
            settings.SyncAISettingsToAppSettings();
            (host.Services.GetRequiredService<IConfiguration>() as IConfigurationRoot)?.Reload();
        }

        // Discover extensions (from the extensions folder)
        var pluginManager = host.Services.GetRequiredService<PluginManager>();
        var browserService = host.Services.GetRequiredService<IBrowserService>();
        var config = host.Services.GetRequiredService<IConfiguration>();

        // Load extensions from the extensions directory. Failures here must not
        // prevent built-in actions from being registered.
        try
        {
            var extensionsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WinClip", "extensions");
            // Any exception from loading an extension aborts discovery as a whole, but is caught
            // so the built-in registrations below still run.
            pluginManager.LoadExtensionsFrom(extensionsDir);
            logger.LogInformation("Extension discovery completed from {ExtensionsDirectory}", extensionsDir);
        }
        catch (Exception ex)
        {
            // The exception is passed to the logger so its details reach every log sink.
            logger.LogWarning(ex, "Extension discovery failed; continuing with built-in actions only");
        }

        // Create and register built-in actions
        pluginManager.RegisterBuiltInAction(new CopyAction());
        // Actions that take config receive the same IConfiguration instance the host holds, after
        // the reload above.
        pluginManager.RegisterBuiltInAction(new WebSearchAction(browserService, config));
        pluginManager.RegisterBuiltInAction(new DictionaryAction(browserService));
        pluginManager.RegisterBuiltInAction(new WordCountAction());
        pluginManager.RegisterBuiltInAction(new EmailAction());
        // Each TextTransformAction is a separate instance per kind, so each case style registers
        // as its own action.
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.Uppercase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.Lowercase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.TitleCase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.CamelCase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.PascalCase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.SnakeCase));
        pluginManager.RegisterBuiltInAction(new TextTransformAction(TextTransformAction.TransformKind.KebabCase));
        pluginManager.RegisterBuiltInAction(new UrlEncodeAction());
        pluginManager.RegisterBuiltInAction(new UrlDecodeAction());
        pluginManager.RegisterBuiltInAction(new OpenUrlAction());
        pluginManager.RegisterBuiltInAction(new Base64EncodeAction());
        pluginManager.RegisterBuiltInAction(new Base64DecodeAction());
        pluginManager.RegisterBuiltInAction(new JsonFormatAction(JsonFormatMode.Prettify));
        pluginManager.RegisterBuiltInAction(new JsonFormatAction(JsonFormatMode.Minify));
        pluginManager.RegisterBuiltInAction(new LineSortAction(LineSortMode.SortAscending));
        pluginManager.RegisterBuiltInAction(new LineSortAction(LineSortMode.SortDescending));
        pluginManager.RegisterBuiltInAction(new LineSortAction(LineSortMode.RemoveDuplicates));
        pluginManager.RegisterBuiltInAction(new LineSortAction(LineSortMode.Reverse));
        pluginManager.RegisterBuiltInAction(new SmartExtractAction());
        pluginManager.RegisterBuiltInAction(new HashAction(HashAlgorithmKind.SHA256));
        pluginManager.RegisterBuiltInAction(new HashAction(HashAlgorithmKind.MD5));
        pluginManager.RegisterBuiltInAction(new HashAction(HashAlgorithmKind.SHA1));
        pluginManager.RegisterBuiltInAction(new TimestampConvertAction());
        pluginManager.RegisterBuiltInAction(new HtmlStripAction());
        pluginManager.RegisterBuiltInAction(new SlugifyAction());
        pluginManager.RegisterBuiltInAction(new NumberBaseConvertAction());
        pluginManager.RegisterBuiltInAction(new ColorConvertAction());
        pluginManager.RegisterBuiltInAction(new CsvJsonConvertAction());
        pluginManager.RegisterBuiltInAction(new RegexReplaceAction());
        pluginManager.RegisterBuiltInAction(new TextStatsAction());
        pluginManager.RegisterBuiltInAction(new MarkdownStripAction());
        pluginManager.RegisterBuiltInAction(new AddLineNumbersAction());
        pluginManager.RegisterBuiltInAction(new RemoveBlankLinesAction());
        pluginManager.RegisterBuiltInAction(new WrapLinesAction(WrapMode.Unwrap));
        pluginManager.RegisterBuiltInAction(new WrapLinesAction(WrapMode.Wrap));
        pluginManager.RegisterBuiltInAction(new MarkdownTableAction());
        pluginManager.RegisterBuiltInAction(new QrCodeAction(browserService));
        pluginManager.RegisterBuiltInAction(new TranslateAction(browserService, config));
        // Resolving ClipboardHistory here runs its factory, and the action shares that singleton
        // with every other consumer.
        var clipHistory = host.Services.GetRequiredService<ClipboardHistory>();
        pluginManager.RegisterBuiltInAction(new ClipboardHistoryAction(clipHistory));
        var snippetStore = host.Services.GetRequiredService<SnippetStore>();
        pluginManager.RegisterBuiltInAction(new SnippetAction(snippetStore));
        pluginManager.RegisterBuiltInAction(new ShareToTwitterAction());

        // AI actions
        var aiService = host.Services.GetRequiredService<IAIService>();
        pluginManager.RegisterBuiltInAction(new GrammarCheckAction(aiService, config));
        pluginManager.RegisterBuiltInAction(new SummarizeAction(aiService, config));
        pluginManager.RegisterBuiltInAction(new RephraseAction(aiService, config));
        pluginManager.RegisterBuiltInAction(new ExpandAction(aiService, config));
        // This CustomPromptAction carries a fixed instruction string as its prompt.
        pluginManager.RegisterBuiltInAction(new CustomPromptAction(aiService, "Improve the clarity and tone of this text", config));

        // Blip integration
        var blipDetector = host.Services.GetRequiredService<IBlipDetector>();
        // Detector and communicator are container singletons, shared with anything else that
        // resolves them.
        var blipCommunicator = host.Services.GetRequiredService<IBlipCommunicator>();
        pluginManager.RegisterBuiltInAction(new BlipAction(blipDetector, blipCommunicator, null));

        // Create the action registry (singleton shared with services)
        var registry = host.Services.GetRequiredService<WinClip.Core.Services.IActionRegistry>();

        // Register action chains from settings (any user can create chains)
        foreach (var chain in settings.GetActionChains())
        {
            // Chains with a blank name or no steps are skipped; a chain named "Clean" with an
            // empty ActionIds list never registers.
            if (string.IsNullOrWhiteSpace(chain.Name) || chain.ActionIds.Count == 0) continue;
            try
            {
                // ChainAction gets a lookup delegate instead of resolved actions, so each step
                // name is looked up in the registry whenever ChainAction calls the delegate.
                pluginManager.RegisterBuiltInAction(new ChainAction(chain, name => registry.GetAction(name)));
                logger.LogInformation("Registered action chain: {Chain} ({Steps} steps)", chain.Name, chain.ActionIds.Count);
            }
            catch (Exception ex)
            {
                // A chain that throws while registering is logged and skipped, and the loop goes
                // on to the remaining chains.
                logger.LogWarning(ex, "Failed to register chain {Chain}; skipping", chain.Name);
            }
        }

        // Start the application
        var app = host.Services.GetRequiredService<App>();
        // Only the host's service provider is used; the host itself is not started, and App.Run
        // carries the application from here.
        app.Run();
    }
}
