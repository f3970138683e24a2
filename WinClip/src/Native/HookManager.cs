using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace WinClip.Native;

/// <summary>A left-button press or release seen by the low-level mouse hook.</summary>
internal sealed class MouseHookEventArgs : EventArgs
{
    public MouseHookEventArgs(MSLLHOOKSTRUCT hookStruct, int message)
    {
        HookStruct = hookStruct;
        IsLeftButtonDown = message == HookTypes.WM_LBUTTONDOWN;
        IsLeftButtonUp = message == HookTypes.WM_LBUTTONUP;
    }

    public MSLLHOOKSTRUCT HookStruct { get; }
    public bool IsLeftButtonDown { get; }
    public bool IsLeftButtonUp { get; }
}

/// <summary>
/// Installs a WH_MOUSE_LL hook on the calling (UI) thread and raises <see cref="MouseEvent"/> for
/// left-button presses and releases. The callback must return quickly or Windows removes the hook;
/// <see cref="LastCallbackTime"/> lets a watchdog notice that.
/// </summary>
internal sealed class HookManager : IDisposable
{
    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    private readonly ILogger<HookManager>? _logger;
    // Kept in a field so the delegate handed to Windows is not collected.
    private readonly LowLevelMouseProc _proc;
    private nint _hookHandle;

    public HookManager(ILogger<HookManager>? logger)
    {
        _logger = logger;
        _proc = HookCallback;
    }

    public event EventHandler<MouseHookEventArgs>? MouseEvent;

    /// <summary>UTC time of the last callback, or null before the first one.</summary>
    public DateTime? LastCallbackTime { get; private set; }

    public void Install()
    {
        if (_hookHandle != 0) return;
        _hookHandle = SetWindowsHookEx(HookTypes.WH_MOUSE_LL, _proc, GetModuleHandle(null), 0);
        if (_hookHandle == 0)
            throw new InvalidOperationException($"Mouse hook could not be installed (Win32 error {Marshal.GetLastWin32Error()}).");
        _logger?.LogInformation("Mouse hook installed.");
    }

    public void Uninstall()
    {
        if (_hookHandle == 0) return;
        UnhookWindowsHookEx(_hookHandle);
        _hookHandle = 0;
        _logger?.LogInformation("Mouse hook removed.");
    }

    public void Reinstall()
    {
        Uninstall();
        Install();
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        LastCallbackTime = DateTime.UtcNow;
        var message = (int)wParam;
        if (nCode >= HookTypes.HC_ACTION && (message == HookTypes.WM_LBUTTONDOWN || message == HookTypes.WM_LBUTTONUP))
        {
            try
            {
                var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                MouseEvent?.Invoke(this, new MouseHookEventArgs(data, message));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Mouse hook handler failed.");
            }
        }
        return CallNextHookEx(_hookHandle, nCode, wParam, lParam);
    }

    public void Dispose() => Uninstall();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);
}
