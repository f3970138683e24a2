/*
 * Maps a PopupThemeKind to a palette of hex color strings and a corner radius for the popup. A
 * System kind is resolved by reading the current user's Windows app-theme registry value.
 * ThemeDetector reads that value, GetSystemDefault turns it into Light or Dark, and
 * PopupTheme.GetColors substitutes the result before choosing one of nine static palettes. The
 * palettes are built once as static readonly instances, and every caller asking for the same kind
 * receives the same shared object.
 */
using Microsoft.Win32;

namespace WinClip.UI;

/// <summary>
/// Holds no state. Every call goes back to the registry, so a theme change made while the app runs
/// shows up on the next call.
/// </summary>
public static class ThemeDetector
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so the result follows the signed-in user rather than the
    /// machine.
    /// </summary>
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private const string ValueName = "AppsUseLightTheme";

    /// <summary>
    /// Reads the Windows theme registry value.
    /// Returns true if the system is in dark mode (AppsUseLightTheme == 0).
    /// Returns false on any read failure (defaults to light).
    /// </summary>
    public static bool IsDarkMode()
    {
        try
        {
            // The one-argument OpenSubKey opens the key read-only and returns null when the key
            // does not exist. The using disposes the handle on every path out of the try.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // The type pattern rejects both a null result and a value stored as something other
            // than a DWORD (for example a string), so neither case is treated as dark.
            if (key?.GetValue(ValueName) is int value)
            {
                return value == 0; // 0 = dark mode, 1 = light mode
            }
        }
        catch
        {
            // Silently handle registry access errors
        }

        // Reached after an exception, and also when the key or value is absent or has the wrong
        // type. For example, a missing Personalize key yields false, the same as a stored value of
        // 1.
        return false; // Default to light mode on any error
    }

    /// <summary>
    /// Returns the appropriate default theme kind based on Windows theme setting.
    /// </summary>
    public static PopupThemeKind GetSystemDefault()
    {
        // This only ever yields Light or Dark, never System. That is why GetColors can
        // substitute the result without looping.
        return IsDarkMode() ? PopupThemeKind.Dark : PopupThemeKind.Light;
    }
}

/// <summary>
/// Properties are init-only, so a palette is fixed once its object initializer finishes. A bare new
/// PopupThemeColors() matches Slate's surface colors but not its accent, icon, success or failure
/// colors.
/// </summary>
public sealed class PopupThemeColors
{
    public string Background { get; init; } = "#1E293B";
    public string BackgroundGradientEnd { get; init; } = "#1A2332";
    public string Border { get; init; } = "#334155";
    public string Text { get; init; } = "#94A3B8";
    public string TextHover { get; init; } = "#E2E8F0";
    public string Separator { get; init; } = "#2D3A4D";
    public string ButtonBackground { get; init; } = "#273449";
    public string ButtonHover { get; init; } = "#334155";
    public string AccentColor { get; init; } = "#5EEAD4";
    public string SuccessColor { get; init; } = "#10B981";
    public string FailureColor { get; init; } = "#EF4444";
    public string IconColor { get; init; } = "#5EEAD4";
    /// <summary>
    /// Every palette defined below also uses 12, so the default and the palettes agree.
    /// </summary>
    public double CornerRadius { get; init; } = 12;
}

/// <summary>
/// Each field is built once during type initialization and handed out by reference from GetColors.
/// </summary>
public static class PopupTheme
{
    /// <summary>
    /// The only light palette here, and the one GetColors returns when System resolves to light
    /// mode.
    /// </summary>
    public static readonly PopupThemeColors Light = new()
    {
        Background = "#FFFFFF",
        BackgroundGradientEnd = "#F8FAFC",
        Border = "#E2E8F0",
        Text = "#475569",
        TextHover = "#0F172A",
        Separator = "#E2E8F0",
        ButtonBackground = "#F1F5F9",
        ButtonHover = "#E2E8F0",
        AccentColor = "#0D9488",
        SuccessColor = "#10B981",
        FailureColor = "#DC2626",
        IconColor = "#0D9488",
        CornerRadius = 12,
    };

    /// <summary>
    /// Besides its own kind, this palette serves Dark and any unmatched enum value in GetColors.
    /// </summary>
    public static readonly PopupThemeColors Midnight = new()
    {
        Background = "#0F172A",
        BackgroundGradientEnd = "#131B2E",
        Border = "#1E293B",
        Text = "#94A3B8",
        TextHover = "#E2E8F0",
        Separator = "#1E293B",
        ButtonBackground = "#1E293B",
        ButtonHover = "#283548",
        AccentColor = "#5EEAD4",
        SuccessColor = "#5EEAD4",
        FailureColor = "#F87171",
        IconColor = "#5EEAD4",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Charcoal = new()
    {
        Background = "#1C1917",
        BackgroundGradientEnd = "#1A1815",
        Border = "#44403C",
        Text = "#A8A29E",
        TextHover = "#E7E5E4",
        Separator = "#33302C",
        ButtonBackground = "#292524",
        ButtonHover = "#3B3735",
        AccentColor = "#FB923C",
        SuccessColor = "#FB923C",
        FailureColor = "#F87171",
        IconColor = "#FB923C",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Slate = new()
    {
        Background = "#1E293B",
        BackgroundGradientEnd = "#1A2332",
        Border = "#334155",
        Text = "#94A3B8",
        TextHover = "#E2E8F0",
        Separator = "#2D3A4D",
        ButtonBackground = "#273449",
        ButtonHover = "#334155",
        AccentColor = "#38BDF8",
        SuccessColor = "#38BDF8",
        FailureColor = "#FB923C",
        IconColor = "#38BDF8",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Onyx = new()
    {
        Background = "#0A0A0A",
        BackgroundGradientEnd = "#0D0D0F",
        Border = "#262626",
        Text = "#A3A3A3",
        TextHover = "#E5E5E5",
        Separator = "#1A1A1A",
        ButtonBackground = "#171717",
        ButtonHover = "#262626",
        AccentColor = "#A78BFA",
        SuccessColor = "#A78BFA",
        FailureColor = "#F87171",
        IconColor = "#A78BFA",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Ocean = new()
    {
        Background = "#0C1222",
        BackgroundGradientEnd = "#0F1729",
        Border = "#1B3A4B",
        Text = "#8FAABB",
        TextHover = "#D5E6F0",
        Separator = "#163040",
        ButtonBackground = "#132638",
        ButtonHover = "#1A3548",
        AccentColor = "#22D3EE",
        SuccessColor = "#22D3EE",
        FailureColor = "#FB923C",
        IconColor = "#22D3EE",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Forest = new()
    {
        Background = "#0C1A12",
        BackgroundGradientEnd = "#0E1C15",
        Border = "#1B3828",
        Text = "#8FAA96",
        TextHover = "#D4E7DA",
        Separator = "#163022",
        ButtonBackground = "#152B1E",
        ButtonHover = "#1E3828",
        AccentColor = "#34D399",
        SuccessColor = "#34D399",
        FailureColor = "#FB923C",
        IconColor = "#34D399",
        CornerRadius = 12,
    };

    public static readonly PopupThemeColors Nord = new()
    {
        Background = "#2E3440",
        BackgroundGradientEnd = "#292E38",
        Border = "#434C5E",
        Text = "#D8DEE9",
        TextHover = "#ECEFF4",
        Separator = "#3B4252",
        ButtonBackground = "#3B4252",
        ButtonHover = "#434C5E",
        AccentColor = "#88C0D0",
        SuccessColor = "#88C0D0",
        FailureColor = "#BF616A",
        IconColor = "#88C0D0",
        CornerRadius = 12,
    };

    /// <summary>
    /// Unlike most palettes here, SuccessColor differs from AccentColor, while FailureColor equals
    /// AccentColor and IconColor.
    /// </summary>
    public static readonly PopupThemeColors Monokai = new()
    {
        Background = "#272822",
        BackgroundGradientEnd = "#23241E",
        Border = "#49483E",
        Text = "#A6A28C",
        TextHover = "#F8F8F2",
        Separator = "#3E3D32",
        ButtonBackground = "#3E3D32",
        ButtonHover = "#49483E",
        AccentColor = "#F92672",
        SuccessColor = "#A6E22E",
        FailureColor = "#F92672",
        IconColor = "#F92672",
        CornerRadius = 12,
    };

    /// <summary>
    /// Worked example: System with AppsUseLightTheme set to 0 gives IsDarkMode true, then
    /// GetSystemDefault gives Dark, then the switch returns Midnight. The same call with the value
    /// at 1, or with the registry unreadable, returns Light.
    /// </summary>
    public static PopupThemeColors GetColors(PopupThemeKind kind)
    {
        // System is swapped for Light or Dark before the switch. A System value
        // therefore never reaches the discard arm, and the registry is read again on every call
        // rather than cached.
        if (kind == PopupThemeKind.System)
            kind = ThemeDetector.GetSystemDefault();

        // Each named kind gets its own palette; Dark and unknown enum values, through the discard
        // arm, get Midnight.
        return kind switch
        {
            PopupThemeKind.Light => Light,
            PopupThemeKind.Dark => Midnight,
            PopupThemeKind.Midnight => Midnight,
            PopupThemeKind.Charcoal => Charcoal,
            PopupThemeKind.Slate => Slate,
            PopupThemeKind.Onyx => Onyx,
            PopupThemeKind.Ocean => Ocean,
            PopupThemeKind.Forest => Forest,
            PopupThemeKind.Nord => Nord,
            PopupThemeKind.Monokai => Monokai,
            _ => Midnight,
        };
    }
}
