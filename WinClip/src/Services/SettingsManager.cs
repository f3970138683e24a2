using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using WinClip.Actions.Chains;

namespace WinClip.Services;

/// <summary>
/// Persists <see cref="UserSettings"/> to %AppData%\WinClip\settings.json.
/// Writes are atomic (temp file + rename) and guarded by a lock; every mutation
/// triggers an immediate flush. Invalid or missing files fall back to the
/// backup, then to defaults.
/// </summary>
public sealed class SettingsManager : IClockMarkStore
{
    /// <summary>
    /// These options apply only to settings.json; null values are left out of the file, and
    /// property names are written in camel case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _filePath;
    private readonly ILogger<SettingsManager>? _logger;

    // Guarded by _lock. Public access goes through Current/properties which take the lock.
    private UserSettings _settings;
    private readonly object _lock = new();

    public SettingsManager(ILogger<SettingsManager>? logger = null)
    {
        _logger = logger;

        // The folder is created before the first Load or Save, so later writes never fail for a
        // missing directory.
        string appFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WinClip");
        Directory.CreateDirectory(appFolder);
        _filePath = Path.Combine(appFolder, "settings.json");

        _settings = Load();
    }

    /// <summary>Snapshot copy of the current settings (safe to enumerate).</summary>
    public UserSettings Current
    {
        get
        {
            lock (_lock)
            {
                // A deep copy is returned, so callers can enumerate or change it without holding
                // the lock or altering stored state.
                return _settings.Clone();
            }
        }
    }

    public bool SoundEnabled
    {
        get { lock (_lock) return _settings.SoundEnabled; }
        set => Mutate(s => s.SoundEnabled = value);
    }

    public bool Paused
    {
        get { lock (_lock) return _settings.Paused; }
        set => Mutate(s => s.Paused = value);
    }

    public bool StartWithWindows
    {
        get { lock (_lock) return _settings.StartWithWindows; }
        set => Mutate(s => s.StartWithWindows = value);
    }

    /// <summary>Process names to ignore.</summary>
    public List<string> ExcludedProcesses
    {
        // A new list is returned here and copied on set, so no caller ever holds the list kept
        // under the lock.
        get { lock (_lock) return new List<string>(_settings.ExcludedProcesses); }
        set => Mutate(s => s.ExcludedProcesses = new List<string>(value));
    }

    public void AddExcludedProcess(string processName) =>
        Mutate(s =>
        {
            // Names are stored lowercased and compared by exact match, so "Notepad" and "notepad"
            // are one entry; removal lowercases the same way.
            string normalized = processName.ToLowerInvariant();
            if (!s.ExcludedProcesses.Contains(normalized))
                s.ExcludedProcesses.Add(normalized);
        });

    public void RemoveExcludedProcess(string processName) =>
        Mutate(s => s.ExcludedProcesses.Remove(processName.ToLowerInvariant()));

    public UI.PopupThemeKind Theme
    {
        get { lock (_lock) return _settings.Theme; }
        set => Mutate(s => s.Theme = value);
    }

    public bool AutoCopyOnDragSelect
    {
        get { lock (_lock) return _settings.AutoCopyOnDragSelect; }
        set => Mutate(s => s.AutoCopyOnDragSelect = value);
    }

    public string LicenseKey
    {
        get { lock (_lock) return _settings.LicenseKey; }
        set => Mutate(s => s.LicenseKey = value);
    }

    /// <summary>Stable per-install device identifier.</summary>
    public string DeviceId
    {
        get { lock (_lock) return _settings.DeviceId; }
        set => Mutate(s => s.DeviceId = value);
    }

    /// <summary>UTC timestamp when the trial started.</summary>
    public DateTime? TrialStartDate
    {
        get { lock (_lock) return _settings.TrialStartDate; }
        set => Mutate(s => s.TrialStartDate = value);
    }

    /// <summary>Last wall-clock timestamp seen (UTC); used to detect clock rollback.</summary>
    public DateTime? LastSeenUtc
    {
        get { lock (_lock) return _settings.LastSeenUtc; }
        set => Mutate(s => s.LastSeenUtc = value);
    }

    /// <summary>
    /// Directly updates LastSeenUtc AND flushes to disk synchronously, returning true on success.
    /// Used by the clock-rollback guard so we don't lie about stored state if Save() fails.
    /// </summary>
    public bool TryPersistLastSeenUtc(DateTime value)
    {
        // The value is written and flushed under a single lock, and the result of Save is returned
        // unlike in Mutate, so the caller can tell whether the value reached disk.
        lock (_lock)
        {
            _settings.LastSeenUtc = value;
            return Save(_settings);
        }
    }

    public ActionProfile ActiveProfile
    {
        get { lock (_lock) return _settings.ActiveProfile; }
        set => Mutate(s => s.ActiveProfile = value);
    }

    public List<string> EnabledActions
    {
        get { lock (_lock) return new List<string>(_settings.EnabledActions); }
        set => Mutate(s => s.EnabledActions = new List<string>(value));
    }

    public string AIProvider
    {
        get { lock (_lock) return _settings.AIProvider; }
        set => Mutate(s => s.AIProvider = value);
    }

    public string AIApiKey
    {
        get { lock (_lock) return _settings.AIApiKey; }
        set => Mutate(s => s.AIApiKey = value);
    }

    public string AIEndpoint
    {
        get { lock (_lock) return _settings.AIEndpoint; }
        set => Mutate(s => s.AIEndpoint = value);
    }

    public string AIModel
    {
        get { lock (_lock) return _settings.AIModel; }
        set => Mutate(s => s.AIModel = value);
    }

    /// <summary>Global hotkey to open the flyout.</summary>
    public string GlobalHotkey
    {
        get { lock (_lock) return _settings.GlobalHotkey; }
        set => Mutate(s => s.GlobalHotkey = value);
    }

    public string HistoryPickerHotkey
    {
        get { lock (_lock) return _settings.HistoryPickerHotkey; }
        set => Mutate(s => s.HistoryPickerHotkey = value);
    }

    public int HistoryMaxEntries
    {
        get { lock (_lock) return _settings.HistoryMaxEntries; }
        set => Mutate(s => s.HistoryMaxEntries = value);
    }

    public bool ClearHistoryOnExit
    {
        get { lock (_lock) return _settings.ClearHistoryOnExit; }
        set => Mutate(s => s.ClearHistoryOnExit = value);
    }

    /// <summary>Action names pinned by the user for quick access in the flyout.</summary>
    public IReadOnlyList<string> GetPinnedActionIds()
    {
        lock (_lock)
        {
            return _settings.PinnedActionIds.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Pins or unpins an action by its name.
    /// Returns true if the action is now pinned, false if it was unpinned (or was never pinned).
    /// </summary>
    public bool TogglePinnedAction(string actionName)
    {
        // Blank names are refused before any change, so no empty entry is ever pinned.
        if (string.IsNullOrWhiteSpace(actionName)) return false;
        bool nowPinned = false;
        Mutate(s =>
        {
            // A name that is already pinned is removed; otherwise it is added at the front. For
            // example, with [A, B, C] and a limit of 3, pinning D gives [D, A, B, C] and then the
            // oldest entry C is dropped to leave [D, A, B].
            if (s.PinnedActionIds.Remove(actionName))
            {
                nowPinned = false;
                return;
            }

            s.PinnedActionIds.Insert(0, actionName);
            while (s.PinnedActionIds.Count > UserSettings.MaxPinnedActions)
            {
                s.PinnedActionIds.RemoveAt(s.PinnedActionIds.Count - 1);
            }

            nowPinned = true;
        });
        return nowPinned;
    }

    /// <summary>Per-action invocation counts keyed by Name; mostly used by the flyout to surface frequent actions.</summary>
    public IReadOnlyDictionary<string, int> GetActionInvocationCounts()
    {
        lock (_lock)
        {
            return new Dictionary<string, int>(_settings.ActionInvocationCounts);
        }
    }

    public void IncrementActionUsage(string actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName)) return;
        Mutate(s =>
        {
            // A missing key leaves current at 0, so the first use stores 1.
            s.ActionInvocationCounts.TryGetValue(actionName, out int current);
            s.ActionInvocationCounts[actionName] = current + 1;
        });
    }

    public bool EnableUsageTelemetry
    {
        get { lock (_lock) return _settings.EnableUsageTelemetry; }
        set => Mutate(s => s.EnableUsageTelemetry = value);
    }

    public string TelemetryDomain
    {
        get { lock (_lock) return _settings.TelemetryDomain; }
        set => Mutate(s => s.TelemetryDomain = value);
    }

    public IReadOnlyList<ActionChain> GetActionChains()
    {
        lock (_lock)
        {
            return _settings.ActionChains.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Syncs AI settings from UserSettings to appsettings.json so the AI services
    /// pick up changes made in the Settings UI without requiring an app restart.
    /// </summary>
    public void SyncAISettingsToAppSettings()
    {
        // The values are copied under the lock, and the file work below runs outside it so that
        // slow disk access does not block settings readers.
        string provider, apiKey, endpoint, model;
        lock (_lock)
        {
            provider = _settings.AIProvider;
            apiKey = _settings.AIApiKey;
            endpoint = _settings.AIEndpoint;
            model = _settings.AIModel;
        }

        try
        {
            string appBase = AppDomain.CurrentDomain.BaseDirectory;
            string appSettingsPath = Path.Combine(appBase, "appsettings.json");
            Dictionary<string, object?>? root;

            if (File.Exists(appSettingsPath))
            {
                string json = File.ReadAllText(appSettingsPath);
                root = JsonSerializer.Deserialize<Dictionary<string, object?>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            else
            {
                root = new Dictionary<string, object?>();
            }

            // Deserialize can return null for a file that holds JSON null, so an empty root is
            // used in that case.
            root ??= new Dictionary<string, object?>();

            // Build the AI section
            var aiSection = new Dictionary<string, object?>();
            // The whole AI section is replaced. Any provider other than the four listed gets only
            // the Provider key, and other keys already in the section are lost.
            if (!string.IsNullOrWhiteSpace(provider))
                aiSection["Provider"] = provider;

            // Add provider-specific settings
            if (string.Equals(provider, "ollama", StringComparison.OrdinalIgnoreCase))
            {
                var ollamaSection = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(endpoint)) ollamaSection["Endpoint"] = endpoint;
                if (!string.IsNullOrWhiteSpace(model)) ollamaSection["Model"] = model;
                aiSection["Ollama"] = ollamaSection;
            }
            else if (string.Equals(provider, "lmstudio", StringComparison.OrdinalIgnoreCase))
            {
                var lmSection = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(endpoint)) lmSection["Endpoint"] = endpoint;
                if (!string.IsNullOrWhiteSpace(apiKey)) lmSection["ApiKey"] = apiKey;
                if (!string.IsNullOrWhiteSpace(model)) lmSection["Model"] = model;
                aiSection["LMStudio"] = lmSection;
            }
            else if (string.Equals(provider, "claude", StringComparison.OrdinalIgnoreCase))
            {
                var claudeSection = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(apiKey)) claudeSection["ApiKey"] = apiKey;
                if (!string.IsNullOrWhiteSpace(model)) claudeSection["Model"] = model;
                aiSection["Claude"] = claudeSection;
            }
            else if (string.Equals(provider, "openai", StringComparison.OrdinalIgnoreCase))
            {
                var openaiSection = new Dictionary<string, string>();
                if (!string.IsNullOrWhiteSpace(apiKey)) openaiSection["ApiKey"] = apiKey;
                if (!string.IsNullOrWhiteSpace(model)) openaiSection["Model"] = model;
                aiSection["OpenAI"] = openaiSection;
            }

            root["AI"] = aiSection;

            // Leaves under other top-level keys were read as JsonElement, so they are written back
            // unchanged; this write is direct, with no temp file.
            string output = JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(appSettingsPath, output);

            _logger?.LogInformation("AI settings synced to appsettings.json");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to sync AI settings to appsettings.json");
        }
    }

    /// <summary>Applies a mutation and persists it.</summary>
    private void Mutate(Action<UserSettings> action)
    {
        // Save is called inside the lock so writes to disk happen in the same order as the
        // changes. A failed save is ignored here, and the in-memory change stays in place.
        lock (_lock)
        {
            action(_settings);
            Save(_settings);
        }
    }

    /// <summary>Load JSON from disk; falls back to backup, then to defaults.</summary>
    private UserSettings Load()
    {
        try
        {
            // A missing file, or a file holding JSON null, skips the backup and goes straight to
            // defaults; the backup is tried only when reading or parsing throws.
            if (File.Exists(_filePath))
            {
                string json = File.ReadAllText(_filePath);
                var loaded = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions);
                if (loaded is not null)
                {
                    _logger?.LogInformation("Settings loaded from {Path}", _filePath);
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to load settings from {Path}, trying backup.", _filePath);
            string backupPath = _filePath + ".backup";
            try
            {
                if (File.Exists(backupPath))
                {
                    string json = File.ReadAllText(backupPath);
                    var loaded = JsonSerializer.Deserialize<UserSettings>(json, JsonOptions);
                    if (loaded is not null)
                    {
                        _logger?.LogInformation("Settings restored from backup {Path}", backupPath);
                        return loaded;
                    }
                }
            }
            catch (Exception backupEx)
            {
                _logger?.LogWarning(backupEx, "Backup settings also failed at {Path}.", backupPath);
            }
        }

        _logger?.LogInformation("Using default settings.");
        return new UserSettings();
    }

    /// <summary>
    /// Returns true when the flush to disk succeeded; false when the write could not be completed
    /// (the in-memory state is still applied regardless, so callers that ignore the result keep their
    /// best-effort semantics — but callers that need durability, e.g. the clock-rollback
    /// guard, can detect the failure).
    /// </summary>
    private bool Save(UserSettings settings)
    {
        try
        {
            string json = JsonSerializer.Serialize(settings, JsonOptions);
            // Atomic write: write to .tmp, then rename.
            string tmpPath = _filePath + ".tmp";
            // A fixed temp name is used; this is safe only because every caller holds _lock.
            File.WriteAllText(tmpPath, json);
            File.Move(tmpPath, _filePath, overwrite: true);
            // Write the backup AFTER the real file lands so a crash mid-write
            // still leaves the previous settings recoverable on next launch.
            try
            {
                // The backup is copied from the file just written, so it matches the main file
                // instead of the version before it.
                File.Copy(_filePath, _filePath + ".backup", overwrite: true);
            }
            catch
            {
                // Backup copy is best-effort; main file already durable.
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Failed to save settings to {Path}.", _filePath);
            return false;
        }
    }
}
