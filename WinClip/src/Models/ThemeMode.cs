namespace WinClip.Models;

/// <summary>
/// Theme mode preference.
/// </summary>
public enum ThemeMode
{
    /// <summary>Light theme.</summary>
    Light,

    /// <summary>Dark theme.</summary>
    Dark,

    /// <summary>Follow the system theme.</summary>
    System
}
