/*
 * Backs a settings window that copies the stored options from a SettingsManager into its controls
 * when it is built, then writes each user change straight back to that manager. The _loading flag
 * is shared by all change handlers. It is true while LoadCurrentSettings runs and is set again
 * around any code that changes controls itself, so those changes are not echoed back into
 * settings. Radio buttons swap four tab panels with a short fade. Actions are shown as generated
 * checkboxes, license state comes from ILicenseManager, and the AI section keeps the API key
 * masked unless the user asks to see it.
 */
using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Threading;
using WinClip.Actions;
using WinClip.Core;
using WinClip.Core.Services;
using WinClip.Models;
using WinClip.Services;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace WinClip.UI;

/// <summary>
/// Settings window with General, Actions, License and About tabs.
/// </summary>
public partial class SettingsWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Source of license state; RefreshLicenseStatus reads it, and the two license buttons call it
    /// to activate and deactivate.
    /// </summary>
    private readonly ILicenseManager _licenseManager;
    private readonly SettingsManager _settings;
    /// <summary>
    /// May be null; then the Actions tab shows no checkboxes and presets are computed with a null
    /// registry.
    /// </summary>
    private readonly IActionRegistry? _actionRegistry;
    /// <summary>
    /// Starts true so the SelectionChanged and Checked handlers raised while LoadCurrentSettings
    /// assigns control values return early instead of writing those same values back, or touching
    /// the registry for the startup toggle.
    /// </summary>
    private bool _loading = true;

    // Process warning dismissal timer
    private DispatcherTimer? _processWarningTimer;

    // AI Actions settings state
    private bool _aiKeyVisible;
    /// <summary>
    /// Hides the AI save confirmation; replaced on each save so only the newest one is counting
    /// down.
    /// </summary>
    private DispatcherTimer? _aiSaveStatusTimer;

    /// <summary>
    /// Order matters: InitializeComponent creates the named controls, LoadCurrentSettings fills
    /// them while _loading is still true, and only then is the guard lowered so later edits by the
    /// user are persisted.
    /// </summary>
    public SettingsWindow(ILicenseManager licenseManager, SettingsManager settings, IActionRegistry? actionRegistry = null)
    {
        _licenseManager = licenseManager;
        _settings = settings;
        _actionRegistry = actionRegistry;

        InitializeComponent();
        LoadCurrentSettings();
        _loading = false;

        // Re-apply the WPF-UI theme (brushes + accent color) whenever Windows
        // switches between light and dark while this window is open.
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // SystemEvents is static and holds a reference to this window through the handler, so
        // unsubscribing on Closed lets the window be released once it is shut.
        Closed += (_, _) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only the General and Color categories re-apply the theme; any other category returns at
        // once.
        if (e.Category != UserPreferenceCategory.General && e.Category != UserPreferenceCategory.Color)
            return;

        // SystemEvents raises this off the UI thread — hop back before touching WPF.
        Dispatcher.BeginInvoke(() => (Application.Current as App)?.ApplyWpfUiTheme());
    }

    /// <summary>
    /// Must run with _loading true, because each assignment below raises the matching control's
    /// change handler.
    /// </summary>
    private void LoadCurrentSettings()
    {
        SoundToggle.IsChecked = _settings.SoundEnabled;
        StartupToggle.IsChecked = _settings.StartWithWindows;
        AutoCopyToggle.IsChecked = _settings.AutoCopyOnDragSelect;
        UsageStatsToggle.IsChecked = _settings.EnableUsageTelemetry;

        ThemeCombo.ItemsSource = new[] { PopupThemeKind.System, PopupThemeKind.Light, PopupThemeKind.Dark };
        // The switch maps System and Light to themselves and any other stored value to Dark, so
        // the combo always gets one of its three listed items.
        ThemeCombo.SelectedItem = _settings.Theme switch
        {
            PopupThemeKind.System => PopupThemeKind.System,
            PopupThemeKind.Light => PopupThemeKind.Light,
            _ => PopupThemeKind.Dark
        };
        RefreshExcludedProcessList();

        // Actions tab
        ProfileCombo.ItemsSource = Enum.GetValues<ActionProfile>();
        // With _loading true, ProfileCombo_SelectionChanged ignores this assignment, so the stored
        // EnabledActions are shown as saved rather than replaced by the profile's preset.
        ProfileCombo.SelectedItem = _settings.ActiveProfile;
        PopulateActionCheckboxes();

        // AI Actions tab
        LoadAISettings();

        RefreshLicenseStatus();

        VersionText.Text = "Version " + AppInfo.DisplayVersion;
    }

    // ─── Tab Switching ─────────────────────────────────────

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag string decides which panel is shown; all others are collapsed,
        // and a tag matching none of the four collapses every panel.
        if (sender is not System.Windows.Controls.RadioButton rb) return;
        var tag = rb.Tag?.ToString();
        // Guard: `Checked` fires synchronously while InitializeComponent is still
        // running, before the named panels (GeneralTab, ActionsTab, …) have been
        // wired up — those RadioButtons are declared ahead of the panels.
        if (GeneralTab is null) return;

        ShowTab(GeneralTab, tag == "General");
        ShowTab(ActionsTab, tag == "Actions");
        ShowTab(LicenseTab, tag == "License");
        ShowTab(AboutTab, tag == "About");
    }

    /// <summary>
    /// Shows a panel with a fade and slide, or hides it at once with no exit animation.
    /// </summary>
    private static void ShowTab(UIElement panel, bool visible)
    {
        if (visible)
        {
            // Returning early keeps a re-check of the current tab from restarting its fade.
            if (panel.Visibility == Visibility.Visible) return; // already shown
            panel.Visibility = Visibility.Visible;

            // A fresh transform placed 4 pixels down is assigned on every show. The two animations
            // then move it to 0 and fade opacity from 0 to 1 over 180 ms, both easing out.
            var translate = new TranslateTransform(0, 4);
            panel.RenderTransform = translate;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            var slideUp = new DoubleAnimation(4, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

            panel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            translate.BeginAnimation(TranslateTransform.YProperty, slideUp);
        }
        else
        {
            panel.Visibility = Visibility.Collapsed;
        }
    }

    // ─── General Settings ──────────────────────────────────

    private void SoundToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is a nullable bool; null is stored as off, the same as in the other toggle
        // handlers.
        _settings.SoundEnabled = SoundToggle.IsChecked ?? false;
    }

    private void StartupToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var enabled = StartupToggle.IsChecked ?? false;
        // The stored flag records the choice, and SetStartWithWindows then mirrors it into the
        // current user's Run key.
        _settings.StartWithWindows = enabled;
        SetStartWithWindows(enabled);
    }

    private void AutoCopyToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.AutoCopyOnDragSelect = AutoCopyToggle.IsChecked ?? false;
    }

    private void UsageStatsToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _settings.EnableUsageTelemetry = UsageStatsToggle.IsChecked ?? false;
    }

    /// <summary>
    /// Writes or removes a value in the per-user Run key, whose values Windows launches at sign-in.
    /// The path is quoted so that a path containing spaces is read as one command. Any exception is
    /// swallowed, so this method never reports failure to the caller.
    /// </summary>
    private static void SetStartWithWindows(bool enable)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            // OpenSubKey returns null when the key does not exist, and nothing is created in that
            // case.
            if (key is null) return;
            if (enable)
            {
                // ProcessPath can be null; then no entry is written.
                var exePath = Environment.ProcessPath ?? "";
                if (!string.IsNullOrEmpty(exePath))
                    key.SetValue("WinClip", $"\"{exePath}\"");
            }
            else
            {
                // Passing false makes deleting an absent value a no-op instead of an exception.
                key.DeleteValue("WinClip", false);
            }
        }
        catch
        {
            // Registry access denied — fail silently
        }
    }

    private void ThemeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The type pattern also skips a null selection.
        if (ThemeCombo.SelectedItem is PopupThemeKind theme)
        {
            _settings.Theme = theme;
            // Keep the settings window in step with the popup's background.
            (Application.Current as App)?.ApplyWpfUiTheme();
        }
    }

    // ─── Process Exclusions ────────────────────────────────

    private void AddExcluded_Click(object sender, RoutedEventArgs e)
    {
        // The name is saved as typed (trimmed) before the running check, so the check never blocks
        // the exclusion.
        var name = ExcludeProcessInput.Text?.Trim();
        if (string.IsNullOrWhiteSpace(name)) return;

        _settings.AddExcludedProcess(name);
        ExcludeProcessInput.Text = "";
        RefreshExcludedProcessList();

        // Check if the process is currently running
        var normalized = name.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
        bool isRunning;
        try
        {
            isRunning = System.Diagnostics.Process.GetProcesses().Any(p =>
            {
                // Reading ProcessName can throw for a process that has exited or can't be
                // inspected; such entries count as non-matching instead of aborting the whole
                // scan.
                try { return p.ProcessName.Equals(normalized, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
        }
        catch
        {
            // If listing processes fails, the name is treated as not running, which only shows the
            // warning.
            isRunning = false;
        }

        if (!isRunning)
        {
            ProcessWarning.Text = $"⚠ \"{name}\" is not currently running — check the name.";
            ProcessWarning.Visibility = Visibility.Visible;

            // Stopping the previous timer first means a second add restarts the 5 second
            // countdown, instead of an older timer hiding the new message early.
            _processWarningTimer?.Stop();
            _processWarningTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _processWarningTimer.Tick += (_, _) =>
            {
                // The timer stops itself, so it fires only once before the warning is hidden.
                _processWarningTimer.Stop();
                ProcessWarning.Visibility = Visibility.Collapsed;
            };
            _processWarningTimer.Start();
        }
        else
        {
            ProcessWarning.Visibility = Visibility.Collapsed;
        }
    }

    private void RemoveExcluded_Click(object sender, RoutedEventArgs e)
    {
        // The process name travels in the button's Tag, set when RefreshExcludedProcessList built
        // the row.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string name)
        {
            _settings.RemoveExcludedProcess(name);
            RefreshExcludedProcessList();
        }
    }

    /// <summary>
    /// Rebuilds the whole list after every add or remove. Each row is a fixed-width label plus a ×
    /// button wired to RemoveExcluded_Click, and a null ExcludedProcesses collection gives an empty
    /// list.
    /// </summary>
    private void RefreshExcludedProcessList()
    {
        ExcludedList.Items.Clear();
        foreach (var name in _settings.ExcludedProcesses ?? new List<string>())
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var label = new System.Windows.Controls.TextBlock
            {
                Text = name,
                FontSize = 13,
                FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Width = 200
            };
            var remove = new System.Windows.Controls.Button
            {
                Content = "×",
                Tag = name,
                FontSize = 14,
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = (System.Windows.Media.Brush)FindResource("SurfaceSoftBrush"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush"),
                BorderThickness = new Thickness(0),
                ToolTip = "Remove"
            };
            remove.Click += RemoveExcluded_Click;
            row.Children.Add(label);
            row.Children.Add(remove);
            ExcludedList.Items.Add(row);
        }
    }

    private void ProfileCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading) return;
        if (ProfileCombo.SelectedItem is not ActionProfile profile) return;

        _settings.ActiveProfile = profile;

        // A preset profile replaces EnabledActions with that preset's list, while choosing Custom
        // leaves the current selection for manual editing.
        if (profile != ActionProfile.Custom)
        {
            _settings.EnabledActions = ActionProfilePresets.EnabledActionsFor(profile, _actionRegistry);
            // The rebuild runs with _loading set, and ActionCheckbox_Changed returns early while
            // it is set, so the profile cannot be flipped to Custom during the rebuild.
            _loading = true;
            PopulateActionCheckboxes();
            _loading = false;
        }
    }

    /// <summary>
    /// Recreates one checkbox per registered action except Copy, sorted by name, each checked when
    /// its name is in EnabledActions. IsChecked is set in the initializer before the Checked and
    /// Unchecked handlers are attached, so building a box triggers no change handling.
    /// </summary>
    private void PopulateActionCheckboxes()
    {
        ActionCheckboxPanel.Children.Clear();

        // Without a registry the panel stays empty and the count text is left unchanged.
        if (_actionRegistry is null) return;

        var enabled = new HashSet<string>(_settings.EnabledActions);
        var actions = _actionRegistry.GetAllActions()
            .Where(a => a.Name != "Copy") // Copy is always enabled
            .OrderBy(a => a.Name)
            .ToList();

        foreach (var action in actions)
        {
            var cb = new System.Windows.Controls.CheckBox
            {
                Content = action.Name,
                IsChecked = enabled.Contains(action.Name),
                FontSize = 13,
                FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/#General Sans, Segoe UI Variable Text, Segoe UI"),
                Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 4),
                ToolTip = action.Description,
                Tag = action.Name
            };
            cb.Checked += ActionCheckbox_Changed;
            cb.Unchecked += ActionCheckbox_Changed;
            ActionCheckboxPanel.Children.Add(cb);
        }

        // The total adds Copy back; e.g. a registry of 9 actions including Copy gives 8 boxes and
        // a total of 9. The enabled figure is the size of the stored set.
        UpdateActionCount(enabled.Count, actions.Count + 1); // +1 for Copy
    }

    /// <summary>
    /// Rebuilds EnabledActions from every box rather than patching one name, so after each toggle
    /// the stored list matches the panel and starts with Copy.
    /// </summary>
    private void ActionCheckbox_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;

        // Rebuild actions list from checkboxes
        var actions = new List<string> { "Copy" }; // Copy is always enabled
        foreach (var child in ActionCheckboxPanel.Children.OfType<System.Windows.Controls.CheckBox>())
        {
            if (child.IsChecked == true && child.Tag is string name)
                actions.Add(name);
        }

        _settings.EnabledActions = actions;

        // Switch profile to Custom when toggling individual actions
        if (ProfileCombo.SelectedItem is ActionProfile current && current != ActionProfile.Custom)
        {
            // A manual toggle turns a preset into Custom. ActiveProfile is set directly, and
            // _loading keeps the combo change from re-entering ProfileCombo_SelectionChanged.
            _loading = true;
            _settings.ActiveProfile = ActionProfile.Custom;
            ProfileCombo.SelectedItem = ActionProfile.Custom;
            _loading = false;
        }

        // E.g. 8 boxes with 3 checked read "4 of 9", with Copy counted on both sides.
        UpdateActionCount(actions.Count, ActionCheckboxPanel.Children.Count + 1);
    }

    /// <summary>
    /// Checks every box with _loading raised, so each box's Checked event doesn't rewrite settings
    /// or switch the profile to Custom. The list is then built once from all tags and the profile
    /// set to All.
    /// </summary>
    private void SelectAllActions_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        foreach (var child in ActionCheckboxPanel.Children.OfType<System.Windows.Controls.CheckBox>())
            child.IsChecked = true;
        _loading = false;

        var actions = new List<string> { "Copy" };
        foreach (var child in ActionCheckboxPanel.Children.OfType<System.Windows.Controls.CheckBox>())
        {
            if (child.Tag is string name) actions.Add(name);
        }
        _settings.EnabledActions = actions;
        // Set directly because the combo change below is suppressed by _loading.
        _settings.ActiveProfile = ActionProfile.All;
        _loading = true;
        ProfileCombo.SelectedItem = ActionProfile.All;
        _loading = false;
        UpdateActionCount(actions.Count, ActionCheckboxPanel.Children.Count + 1);
    }

    /// <summary>
    /// Mirror of select-all: every box is cleared under the guard, the list is reduced to Copy
    /// alone, and the profile is marked Custom, so the count reads 1 of the total.
    /// </summary>
    private void UnselectAllActions_Click(object sender, RoutedEventArgs e)
    {
        _loading = true;
        foreach (var child in ActionCheckboxPanel.Children.OfType<System.Windows.Controls.CheckBox>())
            child.IsChecked = false;
        _loading = false;

        var actions = new List<string> { "Copy" }; // Copy is always on
        _settings.EnabledActions = actions;
        _settings.ActiveProfile = ActionProfile.Custom;
        _loading = true;
        ProfileCombo.SelectedItem = ActionProfile.Custom;
        _loading = false;
        UpdateActionCount(actions.Count, ActionCheckboxPanel.Children.Count + 1);
    }

    private void UpdateActionCount(int enabled, int total)
    {
        ActionCountText.Text = $"{enabled} of {total} actions enabled";
    }

    // ─── License ───────────────────────────────────────────

    private void RefreshLicenseStatus()
    {
        // The tier text follows a fixed precedence: licensed wins, then an active trial with its
        // remaining days, otherwise expired.
        var license = _licenseManager.CurrentLicense;
        var isPro = _licenseManager.IsPro;

        if (isPro)
        {
            TierText.Text = "Licensed";
            TierText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
        }
        else if (_licenseManager.IsTrialActive)
        {
            TierText.Text = $"Trial ({_licenseManager.TrialDaysRemaining} days remaining)";
            TierText.Foreground = (System.Windows.Media.Brush)FindResource("WarningBrush");
        }
        else
        {
            TierText.Text = "Trial Expired";
            TierText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
        }

        // Details and the deactivate button need both IsPro and a license object. In that state
        // key entry and activation are disabled; in every other state they are enabled and the
        // details are hidden.
        if (isPro && license is not null)
        {
            // A null ExpiresAt is shown as a perpetual license; otherwise the date is formatted
            // year-month-day.
            LicenseDetailText.Text = license.ExpiresAt is not null
                ? $"Valid until {license.ExpiresAt:yyyy-MM-dd}"
                : "Perpetual license";
            LicenseDetailText.Visibility = Visibility.Visible;
            DeactivateButton.Visibility = Visibility.Visible;
            LicenseKeyInput.IsEnabled = false;
            ActivateButton.IsEnabled = false;
        }
        else
        {
            LicenseDetailText.Visibility = Visibility.Collapsed;
            DeactivateButton.Visibility = Visibility.Collapsed;
            LicenseKeyInput.IsEnabled = true;
            ActivateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The try/catch around ActivateAsync turns a thrown exception into red status text, so it does
    /// not leave this async void handler.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyInput.Text?.Trim();
        if (string.IsNullOrWhiteSpace(key)) return;

        // The button stays disabled while the call is pending so a key can't be submitted twice.
        // It is re-enabled only on failure, because on success RefreshLicenseStatus sets its
        // state.
        ActivateButton.IsEnabled = false;
        ActivateButton.Content = "Activating...";
        ActivationStatus.Visibility = Visibility.Visible;
        ActivationStatus.Foreground = (System.Windows.Media.Brush)FindResource("TextMutedBrush");
        ActivationStatus.Text = "Checking license file...";

        try
        {
            var result = await _licenseManager.ActivateAsync(key);

            if (result.IsValid)
            {
                ActivationStatus.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
                ActivationStatus.Text = result.Message;
                RefreshLicenseStatus();
            }
            else
            {
                ActivationStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                ActivationStatus.Text = result.Message;
                ActivateButton.IsEnabled = true;
            }
        }
        catch (Exception ex)
        {
            ActivationStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            ActivationStatus.Text = "Error: " + ex.Message;
            ActivateButton.IsEnabled = true;
        }
        finally
        {
            // The label is restored on every path, including success, where the button stays
            // disabled.
            ActivateButton.Content = "Activate";
        }
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Nothing changes unless the user answers Yes.
        var result = MessageBox.Show(
            "Are you sure you want to deactivate your license?\n\n" +
            "You can re-activate later by pasting your license file again.",
            "Deactivate License",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        // The finally re-enables the button, but after a successful deactivation
        // RefreshLicenseStatus has already collapsed it.
        DeactivateButton.IsEnabled = false;
        try
        {
            await _licenseManager.DeactivateAsync();
            LicenseKeyInput.Text = "";
            ActivationStatus.Visibility = Visibility.Collapsed;
            RefreshLicenseStatus();
        }
        catch (Exception ex)
        {
            ActivationStatus.Visibility = Visibility.Visible;
            ActivationStatus.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            ActivationStatus.Text = "Deactivation failed: " + ex.Message;
        }
        finally
        {
            DeactivateButton.IsEnabled = true;
        }
    }

    // ─── About ─────────────────────────────────────────────

    private void PurchaseLink_Click(object sender, RoutedEventArgs e)
    {
        // Both links go through OpenUrl, which reports any failure in a message box.
        OpenUrl("https://store.example/l/winclip");
    }

    private void Homepage_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://homepage.example/apps/winclip/");
    }

    // ─── AI Actions ────────────────────────────────────────

    private void LoadAISettings()
    {
        // ─── Provider — select the combo item that matches the stored provider ───
        var storedProvider = _settings.AIProvider ?? "";
        // Compares each item's Tag with the stored provider, ignoring case; items without a string
        // Tag are skipped, and the first match wins.
        foreach (var item in AIProviderCombo.Items.OfType<ComboBoxItem>())
        {
            var tag = item.Tag as string;
            if (tag is not null && string.Equals(tag, storedProvider, StringComparison.OrdinalIgnoreCase))
            {
                AIProviderCombo.SelectedItem = item;
                break;
            }
        }
        // If no match (e.g., stale custom value), default to empty (no provider)
        if (AIProviderCombo.SelectedItem is null)
            AIProviderCombo.SelectedIndex = 0; // Empty = no provider (unconfigured)

        // ─── API key — masked by default ───────────────────────────────────────
        AIApiKeyInput.Text = MaskApiKey(_settings.AIApiKey);

        // ─── Endpoint — mainly useful for LM Studio ───────────────────────────
        AIEndpointInput.Text = _settings.AIEndpoint ?? "";

        // ─── Model override ───────────────────────────────────────────────────
        AIModelInput.Text = _settings.AIModel ?? "";

        // Reset show/hide state
        _aiKeyVisible = false;

        // ─── Update field visibility based on current provider ───────────────
        UpdateAIFieldVisibility(storedProvider);
    }

    /// <summary>
    /// Only changes which fields are visible; nothing is saved until AISave_Click.
    /// </summary>
    private void AIProviderCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loading) return;

        if (AIProviderCombo.SelectedItem is not ComboBoxItem item) return;
        var selectedTag = item.Tag as string ?? "";

        UpdateAIFieldVisibility(selectedTag);
    }

    private void UpdateAIFieldVisibility(string provider)
    {
        // Returns when called before the named panels exist, e.g. from a SelectionChanged raised
        // during InitializeComponent.
        if (AIApiKeyPanel is null) return; // not yet initialized

        var hasProvider = !string.IsNullOrEmpty(provider);
        var needsEndpoint = string.Equals(provider, "lmstudio", StringComparison.OrdinalIgnoreCase);

        // One provider tag takes an endpoint instead of a key. For it the key panel is hidden and
        // the endpoint panel shown, and a blank endpoint box gets a default local endpoint that is
        // stored only on save. Any other non-empty tag shows the key panel, and an empty tag hides
        // all four panels.
        AIApiKeyPanel.Visibility = hasProvider && !needsEndpoint ? Visibility.Visible : Visibility.Collapsed;
        AIEndpointPanel.Visibility = needsEndpoint ? Visibility.Visible : Visibility.Collapsed;
        AIModelPanel.Visibility = hasProvider ? Visibility.Visible : Visibility.Collapsed;
        AISavePanel.Visibility = hasProvider ? Visibility.Visible : Visibility.Collapsed;

        // Set default endpoint for LM Studio if empty
        if (needsEndpoint && string.IsNullOrWhiteSpace(AIEndpointInput.Text))
            AIEndpointInput.Text = "http://localhost:1234";
    }

    /// <summary>
    /// Both states read the saved key from settings, so toggling replaces any unsaved text in the
    /// box.
    /// </summary>
    private void AIToggleKey_Click(object sender, RoutedEventArgs e)
    {
        _aiKeyVisible = !_aiKeyVisible;
        if (_aiKeyVisible)
        {
            AIApiKeyInput.Text = _settings.AIApiKey ?? "";
            AIToggleKeyBtn.Content = "Hide";
        }
        else
        {
            AIApiKeyInput.Text = MaskApiKey(_settings.AIApiKey);
            AIToggleKeyBtn.Content = "Show";
        }
    }

    /// <summary>
    /// Persists provider, key, endpoint and model, then copies them into AppSettings through
    /// SyncAISettingsToAppSettings.
    /// </summary>
    private void AISave_Click(object sender, RoutedEventArgs e)
    {
        // ─── Save provider ───────────────────────────────────────────────────
        var selectedItem = AIProviderCombo.SelectedItem as ComboBoxItem;
        var provider = selectedItem?.Tag as string ?? "";
        // An empty tag stores null rather than an empty string. The key below is overwritten only
        // when it is shown in clear or its box no longer holds the masked marker.
        _settings.AIProvider = string.IsNullOrEmpty(provider) ? null : provider;

        // ─── Save API key (only if it was visible, otherwise preserve existing) ──
        if (_aiKeyVisible || !AIApiKeyInput.Text.Contains("****"))
            _settings.AIApiKey = string.IsNullOrWhiteSpace(AIApiKeyInput.Text) ? null : AIApiKeyInput.Text.Trim();

        // ─── Save endpoint and model ─────────────────────────────────────────
        _settings.AIEndpoint = string.IsNullOrWhiteSpace(AIEndpointInput.Text) ? null : AIEndpointInput.Text.Trim();
        // Blank endpoint and model inputs are stored as null, and other input is trimmed.
        _settings.AIModel = string.IsNullOrWhiteSpace(AIModelInput.Text) ? null : AIModelInput.Text.Trim();

        // ─── Mirror AI settings into AppSettings so they show in Settings UI ──
        _settings.SyncAISettingsToAppSettings();

        // ─── Show save confirmation and re-mask key field ───────────────────
        AISaveStatus.Text = "✔ Saved — restart WinClip for AI actions to appear";
        AISaveStatus.Visibility = Visibility.Visible;

        // Re-mask key if it was shown
        if (!_aiKeyVisible && _settings.AIApiKey is not null)
            AIApiKeyInput.Text = MaskApiKey(_settings.AIApiKey);

        // Reset status label after 6s
        _aiSaveStatusTimer?.Stop();
        // The previous timer is stopped first, so repeated saves restart the 6 second countdown
        // rather than an older tick hiding the newest message.
        _aiSaveStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _aiSaveStatusTimer.Tick += (_, _) => { _aiSaveStatusTimer.Stop(); AISaveStatus.Visibility = Visibility.Collapsed; };
        _aiSaveStatusTimer.Start();
    }

    /// <summary>
    /// Keeps only the first and last four characters; e.g. a 20-character key becomes 4 + "****" +
    /// 4 = 12 characters. Keys of 8 characters or fewer become just "****", and blank keys give an
    /// empty string. Every non-empty result contains "****", which is how AISave_Click tells an
    /// unedited masked box apart and keeps the stored key.
    /// </summary>
    private static string MaskApiKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        if (key.Length <= 8) return "****";
        return key[..4] + "****" + key[^4..];
    }

    /// <summary>
    /// Opening is delegated to SafeUrlLauncher.TryOpenHttpUrl. A false result or a thrown exception
    /// each ends in a warning message box, so a failed link shows a warning instead of escaping the
    /// click handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { if (!SafeUrlLauncher.TryOpenHttpUrl(url)) MessageBox.Show("Unable to open link. Only valid http/https URLs are supported.", "Invalid URL", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch (Exception ex) { MessageBox.Show("Unable to open link: " + ex.Message, "Open Link Failed", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
