namespace WinClip.Services;

/// <summary>
/// Turns left-button presses and releases into selection gestures:
/// <list type="bullet">
/// <item>a release more than <c>dragDistanceThreshold</c> pixels from its press is a drag-select, unless
/// the button was held longer than <c>maxSelectionDurationMs</c> (then the user was holding or moving
/// something, not selecting);</item>
/// <item>a second click that starts within <c>doubleClickMs</c> of the first, near it, is a double-click;
/// a third click starts a new pair;</item>
/// <item>a plain click selects nothing and gives <see cref="SelectionGesture.None"/>.</item>
/// </list>
/// </summary>
public sealed class SelectionDetector
{
    private readonly int _doubleClickMs;
    private readonly int _dragDistanceThreshold;
    private readonly int _maxSelectionDurationMs;

    private int _downX, _downY;
    private DateTime? _downTime;
    private (int X, int Y, DateTime DownTime)? _lastClick;

    public SelectionDetector(int doubleClickMs, int dragDistanceThreshold, int maxSelectionDurationMs)
    {
        _doubleClickMs = doubleClickMs;
        _dragDistanceThreshold = dragDistanceThreshold;
        _maxSelectionDurationMs = maxSelectionDurationMs;
    }

    public void OnMouseDown(int x, int y, DateTime time)
    {
        _downX = x;
        _downY = y;
        _downTime = time;
    }

    public SelectionGesture OnMouseUp(int x, int y, DateTime time)
    {
        // A release without a recorded press (the hook was installed mid-press) is ignored.
        if (_downTime is not { } downTime) return SelectionGesture.None;
        _downTime = null;

        if (Distance(x, y, _downX, _downY) > _dragDistanceThreshold)
        {
            _lastClick = null;
            return (time - downTime).TotalMilliseconds <= _maxSelectionDurationMs
                ? SelectionGesture.DragSelect
                : SelectionGesture.None;
        }

        if (_lastClick is { } last
            && (downTime - last.DownTime).TotalMilliseconds <= _doubleClickMs
            && Distance(x, y, last.X, last.Y) <= _dragDistanceThreshold)
        {
            _lastClick = null;
            return SelectionGesture.DoubleClick;
        }

        _lastClick = (x, y, downTime);
        return SelectionGesture.None;
    }

    private static double Distance(int x1, int y1, int x2, int y2)
        => Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));
}
