using System.Runtime.InteropServices;
using System.Windows.Interop;
using Microsoft.Extensions.Logging;

namespace WinClip.Services;

/// <summary>
/// Registers the hotkeys from settings (<see cref="SettingsManager.GlobalHotkey"/> and
/// <see cref="SettingsManager.HistoryPickerHotkey"/>, written like "Ctrl+Shift+Space" or "Win+Alt+V")
/// with Windows on the UI thread and raises <see cref="HotkeyPressed"/> when one is pressed.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8, MOD_NOREPEAT = 0x4000;

    private readonly SettingsManager _settings;
    private readonly ILogger<GlobalHotkeyService>? _logger;
    private readonly Dictionary<int, string> _registered = new();
    private bool _listening;

    public GlobalHotkeyService(SettingsManager settings, ILogger<GlobalHotkeyService>? logger = null)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Raised on the UI thread with the hotkey string that was pressed.</summary>
    public event EventHandler<string>? HotkeyPressed;

    /// <summary>Registers the hotkeys stored in settings; call on the UI thread.</summary>
    public void RegisterFromSettings()
    {
        UnregisterAll();
        if (!_listening)
        {
            ComponentDispatcher.ThreadFilterMessage += OnThreadFilterMessage;
            _listening = true;
        }
        foreach (var hotkey in new[] { _settings.GlobalHotkey, _settings.HistoryPickerHotkey })
        {
            if (string.IsNullOrWhiteSpace(hotkey)) continue;
            if (!TryParse(hotkey, out var modifiers, out var key))
            {
                _logger?.LogWarning("Hotkey {Hotkey} is not understood; skipped", hotkey);
                continue;
            }
            var id = _registered.Count + 1;
            if (RegisterHotKey(0, id, modifiers | MOD_NOREPEAT, key))
                _registered[id] = hotkey;
            else
                _logger?.LogWarning("Hotkey {Hotkey} could not be registered (in use by another program?)", hotkey);
        }
    }

    /// <summary>
    /// Reads "Mod+Mod+Key": modifiers Ctrl/Control, Alt, Shift, Win; the key a letter, a digit,
    /// F1–F24 or Space, Enter, Tab, Escape, Insert, Delete, Home, End, PageUp, PageDown, Up, Down,
    /// Left, Right. At least one modifier is required.
    /// </summary>
    internal static bool TryParse(string hotkey, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;
        foreach (var raw in hotkey.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var part = raw.ToUpperInvariant();
            uint modifier = part switch
            {
                "CTRL" or "CONTROL" => MOD_CONTROL,
                "ALT" => MOD_ALT,
                "SHIFT" => MOD_SHIFT,
                "WIN" or "WINDOWS" => MOD_WIN,
                _ => 0
            };
            if (modifier != 0)
            {
                modifiers |= modifier;
                continue;
            }
            if (virtualKey != 0) return false;
            virtualKey = part switch
            {
                { Length: 1 } when char.IsAsciiLetterOrDigit(part[0]) => part[0],
                ['F', .. var n] when int.TryParse(n, out var f) && f is >= 1 and <= 24 => (uint)(0x6F + f),
                "SPACE" => 0x20,
                "ENTER" or "RETURN" => 0x0D,
                "TAB" => 0x09,
                "ESC" or "ESCAPE" => 0x1B,
                "INSERT" => 0x2D,
                "DELETE" => 0x2E,
                "HOME" => 0x24,
                "END" => 0x23,
                "PAGEUP" => 0x21,
                "PAGEDOWN" => 0x22,
                "LEFT" => 0x25,
                "UP" => 0x26,
                "RIGHT" => 0x27,
                "DOWN" => 0x28,
                _ => 0
            };
            if (virtualKey == 0) return false;
        }
        return modifiers != 0 && virtualKey != 0;
    }

    private void OnThreadFilterMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WM_HOTKEY && _registered.TryGetValue((int)msg.wParam, out var hotkey))
        {
            handled = true;
            HotkeyPressed?.Invoke(this, hotkey);
        }
    }

    private void UnregisterAll()
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(0, id);
        _registered.Clear();
    }

    public void Dispose()
    {
        UnregisterAll();
        if (_listening) ComponentDispatcher.ThreadFilterMessage -= OnThreadFilterMessage;
        _listening = false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
