using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using WinClip.Actions.Chains;

namespace WinClip.Services;

/// <summary>
/// User-tunable settings persisted to %AppData% (see <see cref="SettingsManager"/>).
/// </summary>
public sealed class UserSettings
{
    /// <summary>Whether sounds are enabled.</summary>
    public bool SoundEnabled { get; set; } = true;

    /// <summary>When true, the app is paused until the user resumes.</summary>
    public bool Paused { get; set; }

    /// <summary>Process names (lowercased) that are ignored.</summary>
    public List<string> ExcludedProcesses { get; set; } = new();

    /// <summary>Start WinClip automatically at Windows logon.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>UI color scheme.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public UI.PopupThemeKind Theme { get; set; }

    /// <summary>UTC timestamp when the trial started. Null until the app first runs.</summary>
    public DateTime? TrialStartDate { get; set; }

    /// <summary>Last UTC timestamp WinClip observed; used to detect clock rollback. Null until first launch.</summary>
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>Stored license key.</summary>
    [JsonConverter(typeof(DpapiStringConverter))]
    public string LicenseKey { get; set; }

    /// <summary>Stable per-install device identifier.</summary>
    public string DeviceId { get; set; }

    /// <summary>Enabled user-facing action names for the current <see cref="ActiveProfile"/>.</summary>
    public List<string> EnabledActions { get; set; } = new();

    /// <summary>
    /// Active action profile.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ActionProfile ActiveProfile { get; set; }

    /// <summary>
    /// Copy the selection automatically after a drag-select gesture. Off by default.
    /// </summary>
    public bool AutoCopyOnDragSelect { get; set; }

    // AI / LLM settings.
    public string AIProvider { get; set; }
    /// <summary>
    /// Only settings.json goes through this converter; SyncAISettingsToAppSettings writes the key
    /// to appsettings.json as plain text.
    /// </summary>
    [JsonConverter(typeof(DpapiStringConverter))]
    public string AIApiKey { get; set; }
    public string AIEndpoint { get; set; }
    public string AIModel { get; set; }

    // Global hotkey to open flyout
    public string GlobalHotkey { get; set; }
    /// <summary>
    /// This default applies only when the key is missing from the JSON, because explicit values
    /// from the file replace it during deserialization.
    /// </summary>
    public string HistoryPickerHotkey { get; set; } = "Win+Alt+V";
    public int HistoryMaxEntries { get; set; } = 100;
    public bool ClearHistoryOnExit { get; set; }

    /// <summary>Names of actions pinned by the user for the flyout.</summary>
    public List<string> PinnedActionIds { get; set; } = new();

    /// <summary>Maximum number of pinned actions stored.</summary>
    public const int MaxPinnedActions = 3;

    /// <summary>Minimum invocation count before the flyout sorts an action by usage.</summary>
    public const int FlyoutUsageSortThreshold = 3;

    /// <summary>Per-action invocation counts keyed by action name; drives the flyout's usage sort.</summary>
    public Dictionary<string, int> ActionInvocationCounts { get; set; } = new();

    // Usage telemetry: opt-in, default OFF.
    public bool EnableUsageTelemetry { get; set; }
    public string TelemetryDomain { get; set; }

    // Chained actions.
    public List<ActionChain> ActionChains { get; set; } = new();

    /// <summary>
    /// Every collection gets a new instance, including each chain's ActionIds, so a clone shares no
    /// mutable state with the original. A new property must be added here, or Current will quietly
    /// drop it.
    /// </summary>
    public UserSettings Clone()
    {
        return new UserSettings
        {
            SoundEnabled = SoundEnabled,
            Paused = Paused,
            StartWithWindows = StartWithWindows,
            ExcludedProcesses = new List<string>(ExcludedProcesses),
            Theme = Theme,
            TrialStartDate = TrialStartDate,
            LastSeenUtc = LastSeenUtc,
            LicenseKey = LicenseKey,
            DeviceId = DeviceId,
            ActiveProfile = ActiveProfile,
            EnabledActions = new List<string>(EnabledActions),
            AutoCopyOnDragSelect = AutoCopyOnDragSelect,
            AIProvider = AIProvider,
            AIApiKey = AIApiKey,
            AIEndpoint = AIEndpoint,
            AIModel = AIModel,
            GlobalHotkey = GlobalHotkey,
            HistoryPickerHotkey = HistoryPickerHotkey,
            HistoryMaxEntries = HistoryMaxEntries,
            ClearHistoryOnExit = ClearHistoryOnExit,
            PinnedActionIds = new List<string>(PinnedActionIds),
            ActionInvocationCounts = new Dictionary<string, int>(ActionInvocationCounts),
            EnableUsageTelemetry = EnableUsageTelemetry,
            TelemetryDomain = TelemetryDomain,
            ActionChains = ActionChains.Select(c => new ActionChain
            {
                Name = c.Name,
                Description = c.Description,
                ActionIds = new List<string>(c.ActionIds)
            }).ToList()
        };
    }
}
