using System;

namespace WinClip.Models;

/// <summary>
/// Class containing theme preference settings.
/// </summary>
public sealed class ThemeSettings
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ThemeSettings"/> class.
    /// </summary>
    /// <param name="themeMode">The theme mode preference.</param>
    public ThemeSettings(ThemeMode themeMode)
    {
        // LastUpdated reflects when the object was constructed, in UTC.
        ThemeMode = themeMode;
        LastUpdated = DateTime.UtcNow;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ThemeSettings"/> class with default theme mode.
    /// </summary>
    public ThemeSettings() : this(ThemeMode.System)
    {
    }

    /// <summary>
    /// Gets or sets the user's theme mode preference.
    /// </summary>
    public ThemeMode ThemeMode { get; set; }

    /// <summary>
    /// Gets the timestamp when the theme settings were last updated.
    /// </summary>
    public DateTime LastUpdated { get; private set; }

    /// <summary>
    /// Updates the theme mode and sets the last updated timestamp.
    /// </summary>
    /// <param name="newThemeMode">The new theme mode to set.</param>
    public void UpdateThemeMode(ThemeMode newThemeMode)
    {
        // Only this method refreshes LastUpdated; assigning the ThemeMode property directly leaves
        // the timestamp unchanged.
        ThemeMode = newThemeMode;
        LastUpdated = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets a value indicating whether the theme is set to follow system preference.
    /// </summary>
    public bool IsSystemTheme => ThemeMode == ThemeMode.System;

    /// <summary>
    /// Gets a value indicating whether the theme has been manually overridden from system preference.
    /// </summary>
    public bool IsManualOverride => ThemeMode != ThemeMode.System;

    /// <summary>
    /// Returns a string representation of the theme settings.
    /// </summary>
    /// <returns>A formatted string with theme settings for logging purposes.</returns>
    public override string ToString() =>
        $"ThemeSettings: {ThemeMode} - Updated {LastUpdated:yyyy-MM-dd HH:mm:ss.fff} UTC";
}
