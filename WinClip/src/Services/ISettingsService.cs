/*
 * Declares async load, save, reset, export-to-file and import-from-file operations for
 * AppSettings, plus a synchronous call returning a settings path string.
 */
using WinClip.Models;

namespace WinClip.Services;

public interface ISettingsService
{
    Task<AppSettings> LoadSettingsAsync();
    Task SaveSettingsAsync(AppSettings settings);
    string GetSettingsPath();
    Task ResetToDefaultsAsync();
    Task ExportSettingsAsync(string filePath);
    Task<AppSettings> ImportSettingsAsync(string filePath);
}
