using System.Windows;

namespace WinClip.UI;

/// <summary>
/// Places the popup just above the cursor, centred on it, and keeps it inside the work area
/// (below the cursor when there is no room above).
/// </summary>
public static class PopupPositioner
{
    private const double GapAbove = 14;
    private const double GapBelow = 22;

    /// <param name="screenX">Cursor X in device pixels.</param>
    /// <param name="dpiScaleX">Device pixels to WPF units (96 / DPI).</param>
    /// <param name="workArea">The work area in WPF units.</param>
    public static (double X, double Y) Calculate(int screenX, int screenY, double dpiScaleX, double dpiScaleY,
        double width, double height, Rect workArea)
    {
        var cursorX = screenX * dpiScaleX;
        var cursorY = screenY * dpiScaleY;

        var x = cursorX - width / 2;
        var y = cursorY - height - GapAbove;
        if (y < workArea.Top) y = cursorY + GapBelow;

        x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - width));
        y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - height));
        return (x, y);
    }
}
