/*
 * Puts a notification-area icon on screen with a context menu for pausing or resuming the
 * selection monitor, toggling sound and theme settings, copying saved snippets, saving or decoding
 * a clipboard image, opening settings, updating and exiting. The constructor builds every menu
 * item once and wires its handlers; optional services passed as null make the matching items
 * absent, inert or replaced by a disabled hint. An update check, background or manual, feeds
 * ShowUpdateAvailableNotification, which stores the pending update and swaps the update item's
 * click handler from checking to downloading; a failed download swaps it back. Pause state is read
 * from the monitor and mirrored into settings, icon, tooltip and menu text. Work that touches WPF
 * objects is posted to the WPF application's dispatcher.
 */
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using WinClip.Actions;
using WinClip.Core.Services;
using WinClip.Services;

namespace WinClip.UI;

/// <summary>
/// Owns the NotifyIcon, its context menu and the two generated icons, and releases all of them in
/// Dispose.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ISelectionMonitorService _selectionMonitor;
    private readonly IUpdateService? _updateService;
    private readonly SettingsManager? _settings;
    private readonly ILicenseManager? _licenseManager;
    private readonly IActionRegistry? _actionRegistry;
    private readonly SnippetStore? _snippetStore;
    private readonly ILogger? _logger;
    /// <summary>
    /// Its text flips between "Pause" and "Resume" in OnPauseClick, following the monitor's running
    /// state.
    /// </summary>
    private readonly ToolStripMenuItem _pauseItem;
    /// <summary>
    /// Text and click handler follow the update state: idle shows "Check for Updates..." wired to
    /// OnCheckForUpdatesClick, while a found update shows "Update to v…" wired to
    /// OnDownloadAndInstallClick.
    /// </summary>
    private readonly ToolStripMenuItem _updateItem;
    /// <summary>
    /// Kept so OnThemeItemClick can re-sync the checkmarks of all theme entries.
    /// </summary>
    private readonly ToolStripMenuItem _themeMenu;
    private readonly System.Drawing.Icon _enabledIcon;
    private readonly System.Drawing.Icon _disabledIcon;
    /// <summary>The tooltip while running, with the licence or trial suffix.</summary>
    private readonly string _tooltip;
    private bool _disposed;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// One flag shared by the background and manual checks, so a second check started while one is
    /// awaiting returns at once; it is set before the await and cleared in finally.
    /// </summary>
    private bool _checkingForUpdate;
    /// <summary>
    /// Set only by ShowUpdateAvailableNotification and read by the balloon and menu download
    /// handlers; a manual check clears it first.
    /// </summary>
    private UpdateInfo? _pendingUpdate;

    public TrayIcon(
        ISelectionMonitorService selectionMonitor,
        IUpdateService? updateService = null,
        SettingsManager? settings = null,
        ILicenseManager? licenseManager = null,
        ILogger<TrayIcon>? logger = null,
        IActionRegistry? actionRegistry = null,
        SnippetStore? snippetStore = null)
    {
        _selectionMonitor = selectionMonitor;
        _updateService = updateService;
        _settings = settings;
        _licenseManager = licenseManager;
        _actionRegistry = actionRegistry;
        _snippetStore = snippetStore;
        _logger = logger;

        // Generate tray icons from code
        _enabledIcon = IconGenerator.CreateTrayIcon(isDisabled: false);
        _disabledIcon = IconGenerator.CreateTrayIcon(isDisabled: true);

        var tooltip = $"WinClip v{AppInfo.DisplayVersion}";
        if (_licenseManager != null)
        {
            // Pro is tested first, so a licensed user never sees trial text; with an active trial
            // and 5 days left the tooltip becomes "WinClip vX — Trial: 5 days left", and with
            // neither nothing is added.
            if (_licenseManager.IsPro)
                tooltip += " — Licensed";
            else if (_licenseManager.IsTrialActive)
                tooltip += $" — Trial: {_licenseManager.TrialDaysRemaining} days left";
        }
        _tooltip = tooltip;
        // A pause saved in settings outlasts a restart; the app then does not start the monitor.
        var paused = _settings?.Paused == true;
        // The paused text replaces the whole tooltip, licence suffix included; _tooltip keeps the
        // full text so resuming can restore it.
        if (paused) tooltip = $"WinClip v{AppInfo.DisplayVersion} — Paused";

        // If the generator gives back null, the stock application icon is shown instead.
        _notifyIcon = new NotifyIcon
        {
            Text = tooltip,
            Visible = true,
            Icon = (paused ? _disabledIcon : _enabledIcon) ?? System.Drawing.SystemIcons.Application,
        };

        // The label starts from the saved pause state so the first click does the right thing.
        _pauseItem = new ToolStripMenuItem(paused ? "Resume" : "Pause", null, OnPauseClick);
        _updateItem = new ToolStripMenuItem("Check for Updates...", null, OnCheckForUpdatesClick);

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add(new ToolStripMenuItem($"WinClip v{AppInfo.DisplayVersion}") { Enabled = false });
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add(_pauseItem);

        if (_settings != null)
        {
            var soundItem = new ToolStripMenuItem("Sound")
            {
                CheckOnClick = true,
                Checked = _settings.SoundEnabled,
            };
            // Each toggle is written straight to settings; there is no separate save step here.
            soundItem.CheckedChanged += (_, _) => _settings.SoundEnabled = soundItem.Checked;
            contextMenu.Items.Add(soundItem);
        }

        if (_settings != null)
        {
            _themeMenu = BuildThemeMenu();
            contextMenu.Items.Add(_themeMenu);
        }

        // Snippets menu (lists saved snippets, click to copy to clipboard)
        var snippetMenu = new ToolStripMenuItem("Snippets");
        // Rebuilding on every open makes snippets saved since the last open appear.
        snippetMenu.DropDownOpening += (_, _) => RebuildSnippetMenu(snippetMenu);
        // Built once now too: an item without drop-down items never opens, so the event above
        // would never fire.
        RebuildSnippetMenu(snippetMenu);
        contextMenu.Items.Add(snippetMenu);

        // Image menu — clipboard image save + QR/barcode decode
        var imageMenu = new ToolStripMenuItem("Image");
        var saveImageItem = new ToolStripMenuItem("Save Clipboard Image…", null, OnSaveImageClick);
        var qrDecodeItem = new ToolStripMenuItem("Decode QR / Barcode", null, OnDecodeBarcodeClick);
        imageMenu.DropDownItems.Add(saveImageItem);
        imageMenu.DropDownItems.Add(qrDecodeItem);
        // Determine availability when the submenu opens (clipboard may have changed)
        imageMenu.DropDownOpening += (_, _) =>
        {
            // Both items depend on the same check, so they are enabled or disabled together.
            var hasImage = WinClip.Actions.Image.ClipboardImageService.HasClipboardImage();
            saveImageItem.Enabled = hasImage;
            qrDecodeItem.Enabled = hasImage;
        };
        contextMenu.Items.Add(imageMenu);

        // The settings window is built from both of these, so its item is only added when neither
        // is null.
        if (_settings != null && _licenseManager != null)
        {
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("Settings...", null, OnSettingsClick);
        }

        contextMenu.Items.Add(_updateItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, OnExitClick);
        _notifyIcon.ContextMenuStrip = contextMenu;
        // Double-clicking the icon does the same as the Pause/Resume item.
        _notifyIcon.DoubleClick += (_, _) => OnPauseClick(null, EventArgs.Empty);
    }

    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        // The balloon is asked to stay for 3000 ms.
        _notifyIcon.ShowBalloonTip(3000, title, message, icon);
    }

    private ToolStripMenuItem BuildThemeMenu()
    {
        var menu = new ToolStripMenuItem("Theme");
        var pick = _settings!.Theme;
        // The menu offers three of the themes; the named palettes show as Dark.
        var current = pick switch
        {
            PopupThemeKind.System => PopupThemeKind.System,
            PopupThemeKind.Light => PopupThemeKind.Light,
            _ => PopupThemeKind.Dark,
        };
        // Each item carries its theme kind in Tag, which OnThemeItemClick reads back.
        foreach (var kind in new[] { PopupThemeKind.System, PopupThemeKind.Light, PopupThemeKind.Dark })
        {
            var item = new ToolStripMenuItem(kind.ToString())
            {
                CheckOnClick = false,
                Checked = kind == current,
                Tag = kind,
            };
            item.Click += OnThemeItemClick;
            menu.DropDownItems.Add(item);
        }
        return menu;
    }

    private void OnThemeItemClick(object? sender, EventArgs e)
    {
        // The menu only exists when settings were supplied, so a missing one ends the handler.
        if (sender is not ToolStripMenuItem item || _settings == null || _themeMenu == null) return;
        var picked = (PopupThemeKind)item.Tag!;
        _settings.Theme = picked;
        // Refresh the radio state across siblings — clicking one doesn't
        // uncheck the others on its own since CheckOnClick is off.
        foreach (ToolStripMenuItem mi in _themeMenu.DropDownItems)
        {
            // Picking Light, for example, leaves only the Light entry checked and clears System
            // and Dark.
            mi.Checked = (PopupThemeKind)mi.Tag! == picked;
        }
        _logger?.LogInformation("Theme changed to {Theme}", picked);
    }

    /// <summary>
    /// Checks for updates in the background (called once per day)
    /// </summary>
    public async Task CheckForUpdateInBackgroundAsync()
    {
        // A running check, from either path, makes this call return without waiting for it.
        if (_updateService == null || _checkingForUpdate)
            return;

        _checkingForUpdate = true;
        try
        {
            // A null result means no newer version; failures are only logged, so the background
            // path never shows a balloon for them.
            var update = await _updateService.CheckForUpdateAsync();
            if (update != null)
            {
                ShowUpdateAvailableNotification(update);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Background update check failed");
        }
        finally
        {
            _checkingForUpdate = false;
        }
    }

    /// <summary>
    /// Event handlers must be async void; every exception from the check is caught below so none
    /// escapes the handler.
    /// </summary>
    private async void OnCheckForUpdatesClick(object? sender, EventArgs e)
    {
        if (_updateService == null || _checkingForUpdate)
            return;

        _checkingForUpdate = true;
        // Cleared so the text set in finally follows what this check finds.
        _pendingUpdate = null;
        _updateItem.Text = "Checking...";
        _updateItem.Enabled = false;

        try
        {
            var update = await _updateService.CheckForUpdateAsync();
            if (update != null)
            {
                ShowUpdateAvailableNotification(update);
            }
            else
            {
                // Only the manual path tells the user that nothing newer was found.
                _notifyIcon.ShowBalloonTip(3000, "WinClip", "You're running the latest version.", ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Manual update check failed");
            _notifyIcon.ShowBalloonTip(3000, "WinClip", "Could not check for updates. Please try again later.", ToolTipIcon.Warning);
        }
        finally
        {
            // Always re-enables the item. An update found here has already set the item's text
            // to match its download handler; otherwise the idle text comes back.
            _checkingForUpdate = false;
            // If this check found an update, the item keeps "Update to v…"; if it found none or
            // failed, the idle text returns.
            if (_pendingUpdate == null) _updateItem.Text = "Check for Updates...";
            _updateItem.Enabled = true;
        }
    }

    private void ShowUpdateAvailableNotification(UpdateInfo update)
    {
        // Wire up balloon tip click to download and install
        _notifyIcon.BalloonTipClicked -= OnBalloonTipClicked;
        _updateItem.Click -= OnCheckForUpdatesClick;
        _updateItem.Click -= OnDownloadAndInstallClick;

        // Stored before the balloon is shown so a click on it finds the update.
        _pendingUpdate = update;
        _notifyIcon.BalloonTipClicked += OnBalloonTipClicked;
        _notifyIcon.ShowBalloonTip(
            5000,
            "WinClip Update Available",
            $"Version {update.Version} is available. Click to download and install.",
            ToolTipIcon.Info);

        // From now on the menu item starts the download instead of another check.
        _updateItem.Text = $"Update to v{update.Version}...";
        _updateItem.Click += OnDownloadAndInstallClick;
    }

    private void OnBalloonTipClicked(object? sender, EventArgs e)
    {
        if (_pendingUpdate != null)
        {
            // DownloadAndInstallAsync is async void, so this call returns before the download
            // ends.
            DownloadAndInstallAsync(_pendingUpdate);
        }
    }

    private void OnDownloadAndInstallClick(object? sender, EventArgs e)
    {
        if (_pendingUpdate != null)
        {
            DownloadAndInstallAsync(_pendingUpdate);
        }
    }

    private async void DownloadAndInstallAsync(UpdateInfo update)
    {
        // Without the service there is nothing to download with, and the item is left as it is.
        if (_updateService == null)
            return;

        _updateItem.Text = "Downloading update...";
        _updateItem.Enabled = false;

        try
        {
            // The progress value is a fraction; 0.42 is shown with the P0 format as about 42
            // percent, and the text change is posted through the WPF dispatcher.
            var progress = new Progress<double>(pct =>
            {
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    _updateItem.Text = $"Downloading... {pct:P0}";
                });
            });

            // Returns the path of the downloaded file, which ApplyUpdate later receives.
            var downloadPath = await _updateService.DownloadUpdateAsync(update, progress);

            _updateItem.Text = "Installing...";

            // Ask user to confirm install
            var result = System.Windows.MessageBox.Show(
                $"WinClip v{update.Version} has been downloaded.\n\n" +
                "Install now? The application will restart.",
                "WinClip Update",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            // Only an explicit Yes applies the update; closing the box counts as No.
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                _updateService.ApplyUpdate(downloadPath);
            }
            else
            {
                // User cancelled, reset UI
                _updateItem.Text = $"Update to v{update.Version}...";
                // Declining keeps the pending update, so the item can start the download again.
                _updateItem.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            // A failed download or apply puts the item back to its idle text and check handler.
            _logger?.LogError(ex, "Failed to download update");
            _notifyIcon.ShowBalloonTip(3000, "WinClip", "Failed to download the update. Please try again later.", ToolTipIcon.Warning);
            _updateItem.Text = "Check for Updates...";
            _updateItem.Enabled = true;
            _updateItem.Click -= OnDownloadAndInstallClick;
            _updateItem.Click += OnCheckForUpdatesClick;
        }
    }

    private void OnSettingsClick(object? sender, EventArgs e)
    {
        // The settings window is a WPF window, so it is created and shown on the dispatcher
        // thread.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            // At most one settings window: an open one is restored from minimized and brought
            // forward instead.
            if (_settingsWindow != null && _settingsWindow.IsVisible)
            {
                _settingsWindow.WindowState = System.Windows.WindowState.Normal;
                _settingsWindow.Activate();
                return;
            }

            try
            {
                _settingsWindow = new SettingsWindow(_licenseManager, _settings, _actionRegistry);
                _settingsWindow.Icon = IconGenerator.CreateWindowIcon();
                // Clearing the field on close lets the next click build a fresh window.
                _settingsWindow.Closed += (_, _) => _settingsWindow = null;
                _settingsWindow.Show();
                _settingsWindow.Activate();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to open Settings window");
                _settingsWindow = null;
                // Shows both the error message and any inner error message, which may be empty.
                System.Windows.MessageBox.Show($"Failed to open Settings: {ex.Message}\n\n{ex.InnerException?.Message}",
                    "WinClip Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        });
    }

    /// <summary>
    /// The branch follows the monitor's real state rather than the menu text, so a double-click and
    /// the menu item stay in step.
    /// </summary>
    private void OnPauseClick(object? sender, EventArgs e)
    {
        if (_selectionMonitor.IsRunning)
        {
            _selectionMonitor.Stop();
            _pauseItem.Text = "Resume";
            _notifyIcon.Text = $"WinClip v{AppInfo.DisplayVersion} — Paused";
            _notifyIcon.Icon = _disabledIcon ?? System.Drawing.SystemIcons.Application;
        }
        else
        {
            _selectionMonitor.Start();
            _pauseItem.Text = "Pause";
            _notifyIcon.Text = _tooltip;
            _notifyIcon.Icon = _enabledIcon ?? System.Drawing.SystemIcons.Application;
        }
        // Saved after the toggle so a restart keeps the same pause state.
        if (_settings != null) _settings.Paused = !_selectionMonitor.IsRunning;
    }

    private static void OnExitClick(object? sender, EventArgs e)
    {
        // Invoke waits until shutdown has been requested on the WPF thread.
        System.Windows.Application.Current?.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown());
    }

    private void OnSaveImageClick(object? sender, EventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!WinClip.Actions.Image.ClipboardImageService.HasClipboardImage())
            {
                ShowNotification("WinClip", "No image on the clipboard to save.", ToolTipIcon.Info);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Save Clipboard Image",
                Filter = "PNG Image (*.png)|*.png",
                FileName = WinClip.Actions.Image.ClipboardImageService.SuggestedFilename(),
                AddExtension = true,
                OverwritePrompt = true,
            };
            // Cancelling the dialog ends here with no notification.
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // Returns the written size in bytes, or null when saving failed.
            var size = WinClip.Actions.Image.ClipboardImageService.SaveAsPng(dlg.FileName);
            if (size is long bytes)
            {
                _logger?.LogInformation("Saved clipboard image to {Path} ({Size} bytes)", dlg.FileName, bytes);
                // Integer division rounds down: 1,500 bytes shows as "1 KB", anything under 1,024
                // bytes as "0 KB".
                ShowNotification("WinClip — Image saved", $"Saved {bytes / 1024} KB to {Path.GetFileName(dlg.FileName)}.", ToolTipIcon.Info);
            }
            else
            {
                ShowNotification("WinClip", "Could not save the clipboard image.", ToolTipIcon.Warning);
            }
        });
    }

    /// <summary>
    /// Rebuild the Snippets submenu from the current SnippetStore.
    /// Each saved snippet becomes a clickable item that copies it to the clipboard.
    /// Up to 20 entries inline; a disabled hint shows how many more exist.
    /// </summary>
    private void RebuildSnippetMenu(ToolStripMenuItem snippetMenu)
    {
        // Cleared first so repeated opens do not stack duplicate items.
        snippetMenu.DropDownItems.Clear();

        if (_snippetStore == null)
        {
            snippetMenu.DropDownItems.Add(new ToolStripMenuItem("(snippet store unavailable)") { Enabled = false });
            return;
        }

        var snippets = _snippetStore.GetAll();
        if (snippets.Count == 0)
        {
            snippetMenu.DropDownItems.Add(new ToolStripMenuItem("(no snippets saved yet)") { Enabled = false });
            snippetMenu.DropDownItems.Add(new ToolStripMenuItem("Save selection as snippet from the popup → flyout → “Save Snippet” action") { Enabled = false });
            return;
        }

        // With 25 snippets, the first 20 are listed and a disabled "+5 more in snippets.json" line
        // follows.
        const int menuCap = 20;
        foreach (var snippet in snippets.Take(menuCap))
        {
            // Names longer than 60 characters are cut to 57 and given "...", so no label exceeds
            // 60; a 75-character name shows its first 57.
            var item = new ToolStripMenuItem(snippet.Name.Length > 60 ? snippet.Name.Substring(0, 57) + "..." : snippet.Name);
            // Show a truncated preview of the payload as the item's tooltip
            item.ToolTipText = snippet.Text.Length > 200 ? snippet.Text.Substring(0, 197) + "..." : snippet.Text;
            // Tag holds the full text, not the shortened tooltip, and is what gets copied.
            item.Tag = snippet.Text;
            item.Click += OnSnippetItemClick;
            snippetMenu.DropDownItems.Add(item);
        }

        if (snippets.Count > menuCap)
        {
            snippetMenu.DropDownItems.Add(new ToolStripSeparator());
            snippetMenu.DropDownItems.Add(new ToolStripMenuItem($"+{snippets.Count - menuCap} more in snippets.json") { Enabled = false });
        }

        snippetMenu.DropDownItems.Add(new ToolStripSeparator());
        snippetMenu.DropDownItems.Add(new ToolStripMenuItem("Open snippets.json folder", null, (_, _) =>
        {
            try
            {
                // Opens the WinClip folder under the user's ApplicationData folder in Explorer;
                // failures are only logged.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinClip");
                System.Diagnostics.Process.Start("explorer.exe", dir);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Could not open snippets folder");
            }
        }));
    }

    private void OnSnippetItemClick(object? sender, EventArgs e)
    {
        // Items without a string payload, such as hints and separators, are ignored.
        if (sender is not ToolStripMenuItem item || item.Tag is not string payload) return;
        try
        {
            // Passes the snippet text with the value 30 to the clipboard service; a throw here
            // shows the warning below.
            ClipboardService.Set(payload, 30);
            // Brief toast to confirm the copy
            var preview = payload.Length > 60 ? payload.Substring(0, 57) + "..." : payload;
            ShowNotification("Snippet copied", preview, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Snippet copy failed");
            ShowNotification("WinClip", "Could not copy snippet to clipboard.", ToolTipIcon.Warning);
        }
    }

    private void OnDecodeBarcodeClick(object? sender, EventArgs e)
    {
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            if (!WinClip.Actions.Image.ClipboardImageService.HasClipboardImage())
            {
                ShowNotification("WinClip", "No image on the clipboard to decode.", ToolTipIcon.Info);
                return;
            }
            // Null or empty means no code was found in the image.
            var decoded = WinClip.Actions.Image.ClipboardImageService.DecodeBarcode();
            if (string.IsNullOrEmpty(decoded))
            {
                ShowNotification("WinClip", "No QR or barcode found in the clipboard image.", ToolTipIcon.Info);
                return;
            }
            try
            {
                // Uses the WPF clipboard, which runs here on the dispatcher thread.
                System.Windows.Clipboard.SetText(decoded);
                var preview = decoded.Length > 60 ? decoded.Substring(0, 57) + "..." : decoded;
                ShowNotification("WinClip — Barcode decoded", $"Copied to clipboard: {preview}", ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Failed to copy decoded barcode to clipboard");
                ShowNotification("WinClip", "Decoded the barcode but could not copy it.", ToolTipIcon.Warning);
            }
        });
    }

    public void Dispose()
    {
        // A second call returns at once, so disposing twice is harmless.
        if (_disposed) return;
        _disposed = true;
        // The icon is hidden before disposal, so it leaves the notification area at once. The
        // menu and the generated icons are released with it.
        _notifyIcon.Visible = false;
        // The menu is not disposed by the NotifyIcon here, so it is released explicitly first.
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
        _enabledIcon?.Dispose();
        _disabledIcon?.Dispose();
    }
}
