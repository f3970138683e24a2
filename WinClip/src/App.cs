using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WinClip.Actions;
using WinClip.Actions.AI;
using WinClip.Core.Services;
using WinClip.Extensions;
using WinClip.Models;
using WinClip.Native;
using WinClip.Services;
using WinClip.UI;

namespace WinClip;

/// <summary>
/// The WPF application: owns the tray icon, listens for selections and hotkeys, shows the popup
/// and runs the actions it asks for.
/// </summary>
public sealed class App : Application
{
    private const string NoClipboardPrefix = "AI_RESULT_NO_CLIPBOARD::";

    private readonly ISelectionMonitorService _monitor;
    private readonly SettingsManager _settings;
    private readonly IActionRegistry _registry;
    private readonly ClipboardHistory _history;
    private readonly SnippetStore _snippets;
    private readonly IUpdateService _updateService;
    private readonly ILicenseManager _licenseManager;
    private readonly TelemetryClient _telemetry;
    private readonly GlobalHotkeyService _hotkeys;
    private readonly LocalAIProviderDetector _aiDetector;
    private readonly PluginManager _plugins;
    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<App> _logger;

    private TrayIcon? _tray;
    private PopupWindow? _popup;
    private DispatcherTimer? _updateTimer;
    /// <summary>The text the open popup acts on; empty until it has been copied.</summary>
    private string _selectedText = string.Empty;

    public App(ISelectionMonitorService monitor, SettingsManager settings, IActionRegistry registry,
        ClipboardHistory history, SnippetStore snippets, IUpdateService updateService, ILicenseManager licenseManager,
        TelemetryClient telemetry, GlobalHotkeyService hotkeys, LocalAIProviderDetector aiDetector,
        PluginManager plugins, IConfiguration configuration, ILoggerFactory loggerFactory)
    {
        _monitor = monitor;
        _settings = settings;
        _registry = registry;
        _history = history;
        _snippets = snippets;
        _updateService = updateService;
        _licenseManager = licenseManager;
        _telemetry = telemetry;
        _hotkeys = hotkeys;
        _aiDetector = aiDetector;
        _plugins = plugins;
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<App>();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A tray app: closing the popup or the settings window must not end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ApplyWpfUiTheme();
        FillEnabledActionsFromProfile();

        _tray = new TrayIcon(_monitor, _updateService, _settings, _licenseManager,
            _loggerFactory.CreateLogger<TrayIcon>(), _registry, _snippets);

        _monitor.SelectionDetected += OnSelectionDetected;
        if (!_settings.Paused) _monitor.Start();

        _hotkeys.HotkeyPressed += OnHotkeyPressed;
        _hotkeys.RegisterFromSettings();

        // Update check now, then once a day.
        _ = _tray.CheckForUpdateInBackgroundAsync();
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromDays(1) };
        _updateTimer.Tick += async (_, _) => await _tray.CheckForUpdateInBackgroundAsync();
        _updateTimer.Start();

        if (string.IsNullOrWhiteSpace(_settings.AIProvider)) _ = DetectLocalAIProviderAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _updateTimer?.Stop();
        _popup?.DismissImmediately();
        _hotkeys.Dispose();
        _tray?.Dispose();
        (_monitor as IDisposable)?.Dispose();
        _plugins.Dispose();
        if (_settings.ClearHistoryOnExit) _history.Clear();
        base.OnExit(e);
    }

    /// <summary>
    /// Sets the brushes the Settings window looks up, for the light or dark theme chosen in
    /// settings (System follows Windows).
    /// </summary>
    public void ApplyWpfUiTheme()
    {
        var dark = _settings.Theme switch
        {
            PopupThemeKind.Light => false,
            PopupThemeKind.System => ThemeDetector.IsDarkMode(),
            _ => true
        };
        var palette = dark
            ? new[] { "#1F1F23", "#F4F4F5", "#C8C8CE", "#8E8E96", "#2C2C32", "#4ADE80", "#FBBF24", "#F87171" }
            : new[] { "#FAFAFA", "#18181B", "#3F3F46", "#71717A", "#EDEDF0", "#15803D", "#B45309", "#DC2626" };
        var names = new[] { "WindowBackgroundBrush", "TextPrimaryBrush", "TextSecondaryBrush", "TextMutedBrush",
            "SurfaceSoftBrush", "SuccessBrush", "WarningBrush", "DangerBrush" };
        for (var i = 0; i < names.Length; i++)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(palette[i]));
            brush.Freeze();
            Resources[names[i]] = brush;
        }
    }

    // ─── Selection ─────────────────────────────────────────

    /// <summary>Raised on the hook thread, which must not be held up: the work is queued.</summary>
    private void OnSelectionDetected(object? sender, SelectionEvent e)
        => Dispatcher.BeginInvoke(async () => await HandleSelectionAsync(e));

    private void OnHotkeyPressed(object? sender, string hotkey)
    {
        NativeMethods.GetCursorPos(out var point);
        _ = HandleSelectionAsync(new SelectionEvent(point.X, point.Y, SelectionGesture.DoubleClick));
    }

    private async Task HandleSelectionAsync(SelectionEvent e)
    {
        try
        {
            if (IsForegroundProcessExcluded()) return;

            var actions = EnabledActions();
            _selectedText = string.Empty;

            if (e.IsDragSelect && !_settings.AutoCopyOnDragSelect)
            {
                // Not copied yet: the popup offers Copy / Cut first.
                var popup = NewPopup();
                popup.ShowSelection(e.CursorX, e.CursorY, ClipboardHasText(), actions);
                return;
            }

            var text = await CopySelectionAsync();
            if (string.IsNullOrWhiteSpace(text)) return;
            _selectedText = text;
            NewPopup().ShowCopied(e.CursorX, e.CursorY, showPaste: true, actions, text);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handling the selection failed");
        }
    }

    /// <summary>
    /// Sends Ctrl+C (or Ctrl+X) to the foreground window and returns the text it put on the
    /// clipboard, or null when nothing was copied (a double-click on something that is not text).
    /// Copied text goes into the clipboard history, with a sound when Sound is on.
    /// </summary>
    private async Task<string?> CopySelectionAsync(char key = 'C', bool settle = true)
    {
        var before = NativeMethods.GetClipboardSequenceNumber();
        // The hook sees the release before the target app does; let it finish selecting first.
        if (settle) await Task.Delay(80);
        NativeMethods.SendCtrlChord(key);
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(25);
            if (NativeMethods.GetClipboardSequenceNumber() == before) continue;
            var text = ReadClipboardText();
            if (string.IsNullOrWhiteSpace(text)) return text;
            _history.Add(text);
            if (_settings.SoundEnabled) SystemSounds.Asterisk.Play();
            return text;
        }
        return null;
    }

    private static string? ReadClipboardText()
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (System.Runtime.InteropServices.ExternalException) { Thread.Sleep(30); }
        }
        return null;
    }

    private static bool ClipboardHasText()
    {
        try { return Clipboard.ContainsText(); }
        catch { return false; }
    }

    private bool IsForegroundProcessExcluded()
    {
        var excluded = _settings.ExcludedProcesses;
        if (excluded.Count == 0) return false;
        try
        {
            NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out var pid);
            using var process = Process.GetProcessById((int)pid);
            var name = process.ProcessName.ToLowerInvariant();
            return excluded.Contains(name) || excluded.Contains(name + ".exe");
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// With no list saved yet, the active profile's actions are saved as the list, as the Settings
    /// window's profile picker does.
    /// </summary>
    private void FillEnabledActionsFromProfile()
    {
        if (_settings.EnabledActions.Count == 0)
            _settings.EnabledActions = ActionProfilePresets.EnabledActionsFor(_settings.ActiveProfile, _registry);
    }

    /// <summary>The registered actions the settings enable.</summary>
    private IReadOnlyCollection<IAction> EnabledActions()
    {
        var enabled = _settings.EnabledActions;
        return _registry.GetAllActions().Where(a => enabled.Contains(a.Name)).ToList();
    }

    // ─── Popup ─────────────────────────────────────────────

    private PopupWindow NewPopup()
    {
        _popup?.DismissImmediately();
        var popup = new PopupWindow(_settings.Theme)
        {
            PinnedActionIds = _settings.GetPinnedActionIds(),
            ActionInvocationCounts = _settings.GetActionInvocationCounts(),
            ClipboardHistorySource = _history
        };
        popup.CopyRequested += () => _ = CopyFromPopupAsync('C');
        popup.CutRequested += () => _ = CopyFromPopupAsync('X');
        popup.PasteRequested += () => NativeMethods.SendCtrlChord('V');
        popup.ActionRequested += action => _ = RunActionAsync(popup, action);
        popup.PinToggleRequested += name =>
        {
            _settings.TogglePinnedAction(name);
            popup.PinnedActionIds = _settings.GetPinnedActionIds();
        };
        popup.Dismissed += () => { if (_popup == popup) _popup = null; };
        _popup = popup;
        return popup;
    }

    /// <summary>Copy or Cut from the popup: the text taken becomes what the actions work on.</summary>
    private async Task CopyFromPopupAsync(char key)
    {
        // Sent at once: the popup reads the clipboard 80 ms after asking, to pick its actions.
        var text = await CopySelectionAsync(key, settle: false);
        if (!string.IsNullOrWhiteSpace(text)) _selectedText = text;
    }

    /// <summary>
    /// Runs the action on the UI thread (the clipboard needs it), shows its result in the popup
    /// (and in the AI preview for AI actions) and pastes when the result asks for it.
    /// </summary>
    private async Task RunActionAsync(PopupWindow popup, IAction action)
    {
        AIPreviewWindow? preview = null;
        try
        {
            if (string.IsNullOrWhiteSpace(_selectedText))
                _selectedText = await CopySelectionAsync() ?? string.Empty;

            if (action is AIActionBase) preview = AIPreviewWindow.ShowProcessing(action.Name, _settings.Theme);

            var result = await action.ExecuteAsync(_selectedText);
            _settings.IncrementActionUsage(action.Name);
            _telemetry.TrackActionInvoked(action.Name);

            var message = result.Message ?? (result.Success ? "Done" : "Failed");
            if (result.Success && message.StartsWith(NoClipboardPrefix, StringComparison.Ordinal))
            {
                var text = message[NoClipboardPrefix.Length..];
                if (preview != null) preview.ShowResultForManualCopy(action.Name, text);
                popup.ShowActionResult(true, "Result ready — copy it from the preview");
                return;
            }

            if (preview != null)
            {
                if (result.Success) preview.ShowSuccess(action.Name, message);
                else preview.ShowError(action.Name, message);
            }
            popup.ShowActionResult(result.Success, message);

            if (result.Success && result.AutoPaste)
            {
                await Task.Delay(60);
                NativeMethods.SendCtrlChord('V');
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Action {Action} failed", action.Name);
            preview?.ShowError(action.Name, ex.Message);
            popup.ShowActionResult(false, $"{action.Name} failed");
        }
    }

    // ─── Local AI ──────────────────────────────────────────

    /// <summary>
    /// With no AI provider chosen, a local Ollama or LM Studio server that is already running is
    /// chosen for the user; the AI actions use it from the next start.
    /// </summary>
    private async Task DetectLocalAIProviderAsync()
    {
        try
        {
            var found = await _aiDetector.DetectAsync();
            if (found == LocalAIProviderDetector.Provider.None) return;

            (_settings.AIProvider, _settings.AIEndpoint) = found == LocalAIProviderDetector.Provider.Ollama
                ? ("ollama", "http://localhost:11434")
                : ("lmstudio", "http://localhost:1234");
            _settings.SyncAISettingsToAppSettings();
            (_configuration as IConfigurationRoot)?.Reload();
            _tray?.ShowNotification("WinClip", $"Found a local AI server ({found}); AI actions use it after a restart.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Local AI provider detection failed");
        }
    }
}
