/*
 * Declares applying a ThemeMode, reading current and preferred modes, detecting the system mode,
 * and a ThemeChanged event carrying the new mode.
 */
using WinClip.Models;

namespace WinClip.Services;

public interface IThemeService
{
    event EventHandler<ThemeMode>? ThemeChanged;
    ThemeMode CurrentTheme { get; }
    ThemeMode ThemeModePreference { get; }
    void ApplyTheme(ThemeMode themeMode);
    ThemeMode DetectSystemTheme();
}
