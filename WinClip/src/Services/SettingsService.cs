using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using WinClip.Models;
using Microsoft.Extensions.Configuration;

namespace WinClip.Services
{
    /// <summary>
    /// Service for managing application settings with JSON file persistence.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        /// <summary>
        /// The path is fixed at construction and never changes, so load, save, reset and export all
        /// act on the same file.
        /// </summary>
        private readonly string _settingsFilePath;
        private readonly JsonSerializerOptions _jsonOptions;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsService"/> class with default settings path.
        /// Use this constructor for production.
        /// </summary>
        public SettingsService()
        {
            // Default to settings.json in the application data directory
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var winClipFolder = Path.Combine(appDataPath, "WinClip");
            _settingsFilePath = Path.Combine(winClipFolder, "settings.json");

            // Both constructors build identical options; a change to one must be copied to the
            // other or test and production files will serialize differently.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsService"/> class with a custom settings file path.
        /// This constructor is primarily for testing purposes.
        /// </summary>
        /// <param name="settingsFilePath">The full path of the settings file.</param>
        public SettingsService(string settingsFilePath)
        {
            // No check is made here; a null or empty path only fails later, when a file operation
            // runs.
            _settingsFilePath = settingsFilePath;

            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        /// <summary>
        /// Loads settings from the JSON file asynchronously.
        /// </summary>
        /// <returns>The loaded settings, or default settings if the file doesn't exist or is invalid.</returns>
        public async Task<AppSettings> LoadSettingsAsync()
        {
            // Every read failure falls back to defaults instead of throwing, so callers cannot
            // tell a missing file from a corrupt or unreadable one.
            try
            {
                if (!File.Exists(_settingsFilePath))
                {
                    // File doesn't exist, return default settings
                    return AppSettings.CreateDefault();
                }

                // Reads the whole file at once; the settings file is expected to be small.
                var jsonContent = await File.ReadAllTextAsync(_settingsFilePath);
                var settings = JsonSerializer.Deserialize<AppSettings>(jsonContent, _jsonOptions);
                // A file holding the JSON literal null deserializes to null, which is mapped to
                // defaults here.
                return settings ?? AppSettings.CreateDefault();
            }
            catch (JsonException)
            {
                // JSON is malformed, return default settings
                return AppSettings.CreateDefault();
            }
            catch (IOException)
            {
                // File read error, return default settings
                return AppSettings.CreateDefault();
            }
            catch (UnauthorizedAccessException)
            {
                // Permission error, return default settings
                return AppSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Saves settings to the JSON file asynchronously.
        /// </summary>
        /// <param name="settings">The settings to save.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        /// <exception cref="ArgumentNullException">Thrown when settings is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails.</exception>
        public async Task SaveSettingsAsync(AppSettings settings)
        {
            // Saving a null would write the literal null, which LoadSettingsAsync would later read
            // back as defaults; rejecting it keeps that silent reset from happening.
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            try
            {
                // Ensure the directory exists
                var directory = Path.GetDirectoryName(_settingsFilePath);
                // A bare file name has no directory part, so GetDirectoryName returns an empty
                // string and nothing is created.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Serialize settings to JSON
                var json = JsonSerializer.Serialize(settings, _jsonOptions);

                // The file is overwritten in place with no temporary copy, so a failure part way
                // through can leave a truncated file, which the next load treats as malformed and
                // replaces with defaults.
                await File.WriteAllTextAsync(_settingsFilePath, json);
            }
            catch (IOException ex)
            {
                // IO and access errors are wrapped so callers catch one exception type for every
                // save failure.
                throw new InvalidOperationException($"Failed to save settings to {_settingsFilePath}", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException($"Access denied when saving settings to {_settingsFilePath}", ex);
            }
        }

        /// <summary>
        /// Gets the full path to the settings file.
        /// </summary>
        /// <returns>The full path to the settings file.</returns>
        public string GetSettingsPath()
        {
            return _settingsFilePath;
        }

        /// <summary>
        /// Resets settings to default values and saves them.
        /// </summary>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task ResetToDefaultsAsync()
        {
            // Only the file is rewritten; any settings object already held in memory keeps its old
            // values.
            var defaultSettings = AppSettings.CreateDefault();
            await SaveSettingsAsync(defaultSettings);
        }

        /// <summary>
        /// Exports current settings to a file asynchronously.
        /// </summary>
        /// <param name="filePath">The file path to export settings to.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        /// <exception cref="ArgumentException">Thrown when filePath is null or empty.</exception>
        /// <exception cref="InvalidOperationException">Thrown when file operation fails.</exception>
        public async Task ExportSettingsAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));

            try
            {
                // Exports what is on disk, not unsaved changes in memory; if the file is missing
                // or unreadable the export silently contains defaults.
                var currentSettings = await LoadSettingsAsync();

                // Ensure the directory exists
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Export uses the same options as save, so an exported file can be read back by
                // ImportSettingsAsync.
                var json = JsonSerializer.Serialize(currentSettings, _jsonOptions);
                await File.WriteAllTextAsync(filePath, json);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException($"Failed to export settings to {filePath}", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new InvalidOperationException($"Access denied when exporting settings to {filePath}", ex);
            }
        }

        /// <summary>
        /// Imports settings from a file asynchronously.
        /// </summary>
        /// <param name="filePath">The file path to import settings from.</param>
        /// <returns>The imported settings, or default settings if import fails.</returns>
        /// <exception cref="ArgumentException">Thrown when filePath is null or empty.</exception>
        public async Task<AppSettings> ImportSettingsAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));

            try
            {
                // A missing import file yields defaults rather than an error, so callers cannot
                // detect a wrong path from the result alone.
                if (!File.Exists(filePath))
                {
                    return AppSettings.CreateDefault();
                }

                var jsonContent = await File.ReadAllTextAsync(filePath);
                var settings = JsonSerializer.Deserialize<AppSettings>(jsonContent, _jsonOptions);
                // Import only returns the settings; it does not save them, so the caller must call
                // SaveSettingsAsync to apply them.
                return settings ?? AppSettings.CreateDefault();
            }
            catch (JsonException)
            {
                // JSON is malformed, return default settings
                return AppSettings.CreateDefault();
            }
            catch (IOException)
            {
                // File read error, return default settings
                return AppSettings.CreateDefault();
            }
            catch (UnauthorizedAccessException)
            {
                // Permission error, return default settings
                return AppSettings.CreateDefault();
            }
        }
    }
}
