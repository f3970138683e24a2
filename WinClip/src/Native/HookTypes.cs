using System;
using System.Runtime.InteropServices;

namespace WinClip.Native;

/// <summary>
/// Constants and types for low-level input hooks.
/// </summary>
internal static class HookTypes
{
    // Mouse hook constants
    internal const int WH_MOUSE_LL = 14;
    /// <summary>
    /// These values are the Win32 message codes delivered to low-level hook callbacks and must
    /// match the system's definitions exactly.
    /// </summary>
    internal const int WM_LBUTTONUP = 0x0202;
    internal const int WM_LBUTTONDOWN = 0x0201;
    internal const int WM_RBUTTONUP = 0x0205;
    internal const int WM_RBUTTONDOWN = 0x0204;
    internal const int WM_MOUSEMOVE = 0x0200;
    /// <summary>
    /// HC_ACTION (0) is the hook code that indicates the callback carries an input event to
    /// process.
    /// </summary>
    internal const int HC_ACTION = 0;

    // Keyboard hook constants
    internal const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// The WM_SYS variants arrive instead of WM_KEYDOWN and WM_KEYUP when Alt is held, so keyboard
    /// hooks must handle both pairs.
    /// </summary>
    internal const int WM_KEYDOWN = 0x0100;
    internal const int WM_KEYUP = 0x0101;
    internal const int WM_SYSKEYDOWN = 0x0104;
    internal const int WM_SYSKEYUP = 0x0105;
}

/// <summary>
/// Structure containing information about a low-level mouse input hooks.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MSLLHOOKSTRUCT
{
    /// <summary>
    /// Cursor position in screen coordinates (x, y).
    /// </summary>
    public POINT pt;
    
    /// <summary>
    /// If the message is WM_MOUSEWHEEL or WM_MOUSEHWHEEL, the HIWORD of this member
    /// contains the high-order 16 bits of the wheel delta.
    /// </summary>
    public uint mouseData;
    
    /// <summary>
    /// Event-injected flag. An application can use the following value to test the 
    /// mouse flags. Value = Description
    /// LLMHF_INJECTED = 0x00000001 - Test the event-injected flag.
    /// </summary>
    public uint flags;
    
    /// <summary>
    /// Time-stamp for the event, in milliseconds.
    /// </summary>
    public uint time;
    
    /// <summary>
    /// Extra information associated with the message.
    /// </summary>
    public IntPtr dwExtraInfo;
}

/// <summary>
/// Represents a point on the screen with X and Y coordinates.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct POINT
{
    /// <summary>
    /// The X coordinate of the point.
    /// </summary>
    public int x;
    
    /// <summary>
    /// The Y coordinate of the point.
    /// </summary>
    public int y;
}

/// <summary>
/// Structure containing information about a low-level keyboard input hook.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct KBDLLHOOKSTRUCT
{
    /// <summary>
    /// Virtual key code.
    /// </summary>
    public uint vkCode;

    /// <summary>
    /// Hardware scan code.
    /// </summary>
    public uint scanCode;

    /// <summary>
    /// Extended-key flag, event-injected flags, context code, and transition-state flag.
    /// </summary>
    public uint flags;

    /// <summary>
    /// Time-stamp for this message.
    /// </summary>
    public uint time;

    /// <summary>
    /// Extra information associated with the message.
    /// </summary>
    public IntPtr dwExtraInfo;
}
