using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Text.Json;
using WinClip.Models;

namespace WinClip.Services
{
    /// <summary>
    /// Service implementation for managing application theme state and persistence
    /// </summary>
    public sealed class ThemeService : IThemeService, IDisposable
    {
        /// <summary>
        /// Guards the theme settings and the disposed flag; ApplyTheme, Dispose and the properties
        /// all take it.
        /// </summary>
        private readonly object _lockObject = new();
        private readonly ILogger<ThemeService> _logger;
        private readonly IConfiguration _configuration;
        private ThemeSettings _themeSettings;
        private bool _disposed;
        private readonly string _configFilePath;

        /// <summary>
        /// Registry key path for Windows theme detection
        /// </summary>
        private const string RegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Registry value name for system theme detection
        /// </summary>
        private const string RegistryValueName = "AppsUseLightTheme";

        /// <summary>
        /// Event raised when the application theme changes
        /// </summary>
        public event EventHandler<ThemeMode>? ThemeChanged;

        /// <summary>
        /// Current application theme (resolved for system theme mode)
        /// </summary>
        public ThemeMode CurrentTheme
        {
            // In System mode the registry is read on every access, so the value follows the OS
            // setting without caching.
            get
            {
                lock (_lockObject)
                {
                    if (_themeSettings.IsSystemTheme)
                    {
                        return DetectSystemTheme();
                    }
                    return _themeSettings.ThemeMode;
                }
            }
        }

        /// <summary>
        /// Current theme mode preference (may be System, Light, or Dark)
        /// </summary>
        public ThemeMode ThemeModePreference
        {
            get
            {
                lock (_lockObject)
                {
                    return _themeSettings.ThemeMode;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the ThemeService class
        /// </summary>
        /// <param name="logger">Logging service for theme operations</param>
        /// <param name="configuration">Configuration service for theme persistence</param>
        /// <exception cref="ArgumentNullException">Thrown when logger or configuration is null</exception>
        public ThemeService(ILogger<ThemeService> logger, IConfiguration configuration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // The file is written next to the executable; if that folder is read-only the save
            // fails and is only logged.
            _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

            // Load current theme setting from configuration
            _themeSettings = LoadThemeFromConfiguration();

            _logger.LogInformation("ThemeService initialized with settings from configuration: {Settings}", _themeSettings);
        }

        /// <summary>
        /// Changes the application theme and persists the change to configuration
        /// </summary>
        /// <param name="themeMode">The new theme mode to apply</param>
        /// <exception cref="ArgumentException">Thrown when themeMode is invalid</exception>
        /// <exception cref="ObjectDisposedException">Thrown when service has been disposed</exception>
        public void ApplyTheme(ThemeMode themeMode)
        {
            // The whole apply, including the file write and the event, runs under the lock, so
            // handlers run while it is held.
            lock (_lockObject)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(nameof(ThemeService));
                }

                // Validate theme mode
                if (!Enum.IsDefined(typeof(ThemeMode), themeMode))
                {
                    throw new ArgumentException($"Invalid theme mode: {themeMode}", nameof(themeMode));
                }

                try
                {
                    _logger.LogInformation("Applying theme: {ThemeMode}", themeMode);

                    // Update theme settings
                    _themeSettings.UpdateThemeMode(themeMode);

                    // Save to configuration file
                    SaveThemeToConfiguration();

                    // Determine the actual theme to report (resolve System theme)
                    var actualTheme = themeMode == ThemeMode.System ? DetectSystemTheme() : themeMode;
                    _logger.LogInformation("Effective theme after applying {ThemeMode}: {EffectiveTheme}", themeMode, actualTheme);

                    // Notify subscribers of theme change with actual theme
                    RaiseThemeChanged(actualTheme);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to apply theme: {ThemeMode}", themeMode);
                    throw;
                }
            }
        }

        /// <summary>
        /// Detects the current Windows system theme from registry
        /// </summary>
        /// <returns>Detected theme mode (Light or Dark)</returns>
        public ThemeMode DetectSystemTheme()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    // A missing key or value is treated as Light, the same as any registry error.
                    if (key == null)
                    {
                        _logger.LogWarning("Registry key not found: {KeyPath}. Defaulting to Light theme.", RegistryKeyPath);
                        return ThemeMode.Light;
                    }

                    var value = key.GetValue(RegistryValueName);
                    if (value == null)
                    {
                        _logger.LogWarning("Registry value not found: {ValueName}. Defaulting to Light theme.", RegistryValueName);
                        return ThemeMode.Light;
                    }

                    // AppsUseLightTheme = 1 means Light theme, 0 means Dark theme
                    var themeMode = Convert.ToInt32(value) != 0 ? ThemeMode.Light : ThemeMode.Dark;
                    _logger.LogDebug("Detected system theme from registry: {Theme} (value: {Value})", themeMode, value);
                    return themeMode;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reading system theme from registry. Defaulting to Light theme.");
                return ThemeMode.Light;
            }
        }

        /// <summary>
        /// Raises the ThemeChanged event with proper error handling
        /// </summary>
        /// <param name="theme">The new theme that was applied</param>
        private void RaiseThemeChanged(ThemeMode theme)
        {
            try
            {
                _logger.LogDebug("Raising ThemeChanged event for theme: {Theme}", theme);
                // Exceptions from handlers are caught so one failing subscriber cannot make
                // ApplyTheme throw.
                ThemeChanged?.Invoke(this, theme);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred in ThemeChanged event handler.");
            }
        }

        /// <summary>
        /// Loads theme settings from the configuration file
        /// </summary>
        /// <returns>Theme settings loaded from configuration, or default if not found/invalid</returns>
        private ThemeSettings LoadThemeFromConfiguration()
        {
            try
            {
                // Enum.TryParse also accepts numeric strings, so a value like "1" maps to the
                // matching ThemeMode member.
                var themeModeString = _configuration["Theme:ThemeMode"];

                if (!string.IsNullOrWhiteSpace(themeModeString) &&
                    Enum.TryParse<ThemeMode>(themeModeString, out var themeMode))
                {
                    _logger.LogInformation("Loaded theme from configuration: {ThemeMode}", themeMode);
                    return new ThemeSettings(themeMode);
                }

                _logger.LogWarning("Theme not found in configuration or invalid. Using default: System");
                return new ThemeSettings();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading theme from configuration. Using default: System");
                return new ThemeSettings();
            }
        }

        /// <summary>
        /// Saves theme settings to the configuration file
        /// </summary>
        private void SaveThemeToConfiguration()
        {
            try
            {
                // Without an existing file nothing is saved; the preference is not persisted until
                // the file exists.
                if (!File.Exists(_configFilePath))
                {
                    _logger.LogWarning("Configuration file not found at: {Path}", _configFilePath);
                    return;
                }

                // Load existing configuration
                var jsonContent = File.ReadAllText(_configFilePath);
                // Assumes the root is an object; a non-object root throws in EnumerateObject and
                // the save is only logged.
                using var jsonDoc = JsonDocument.Parse(jsonContent);

                // Create updated configuration
                var root = jsonDoc.RootElement;
                using var stream = new MemoryStream();
                using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

                writer.WriteStartObject();

                // Copy existing properties except Theme
                foreach (var property in root.EnumerateObject())
                {
                    // The match is case-sensitive, so a differently cased theme key would be kept
                    // beside the new one.
                    if (property.Name == "Theme")
                    {
                        // Skip existing Theme property, we'll add updated one
                        continue;
                    }
                    property.WriteTo(writer);
                }

                // Always write the Theme property with current settings
                writer.WritePropertyName("Theme");
                writer.WriteStartObject();
                writer.WriteString("ThemeMode", _themeSettings.ThemeMode.ToString());
                writer.WriteEndObject();

                writer.WriteEndObject();
                writer.Flush();

                // Write updated configuration back to file
                var updatedJson = System.Text.Encoding.UTF8.GetString(stream.ToArray());
                File.WriteAllText(_configFilePath, updatedJson);

                _logger.LogInformation("Saved theme preference to configuration: {ThemeMode}", _themeSettings.ThemeMode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving theme to configuration file.");
            }
        }

        /// <summary>
        /// Disposes of resources used by the ThemeService, including cleanup of event subscriptions
        /// </summary>
        public void Dispose()
        {
            lock (_lockObject)
            {
                if (_disposed)
                {
                    return;
                }

                _logger.LogInformation("Disposing ThemeService.");

                // Clearing the event drops all subscribers so the service no longer holds
                // references to them after disposal.
                ThemeChanged = null;
                _disposed = true;
            }

            // No finalizer is declared, so this call has no effect on finalization.
            GC.SuppressFinalize(this);
        }
    }
}
