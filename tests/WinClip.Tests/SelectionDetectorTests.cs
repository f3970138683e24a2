using WinClip.Services;
using Xunit;

namespace WinClip.Tests;

/// <summary>The detector as SelectionMonitorService builds it.</summary>
public class SelectionDetectorTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A second click must come within 500 ms, a drag must move beyond 10 px, and drags longer than
    /// 15 s are ignored.
    /// </summary>
    private readonly SelectionDetector _detector = new(doubleClickMs: 500, dragDistanceThreshold: 10, maxSelectionDurationMs: 15_000);

    /// <summary>
    /// The default 90 ms hold with no movement makes a plain click.
    /// </summary>
    private SelectionGesture Click(int x, int y, double atMs, double holdMs = 90, int moveX = 0)
    {
        _detector.OnMouseDown(x, y, T0.AddMilliseconds(atMs));
        return _detector.OnMouseUp(x + moveX, y, T0.AddMilliseconds(atMs + holdMs));
    }

    [Fact]
    public void Double_click_is_recognised_on_the_second_release()
    {
        Assert.Equal(SelectionGesture.None, Click(100, 100, 0));
        // Pressed 250 ms after the first press and 2 px away, so it pairs.
        Assert.Equal(SelectionGesture.DoubleClick, Click(102, 101, 250));
        // A third click starts a new pair instead of repeating the gesture.
        Assert.Equal(SelectionGesture.None, Click(102, 101, 450));
    }

    [Fact]
    public void Drag_select_is_recognised_when_the_release_is_away_from_the_press()
    {
        Assert.Equal(SelectionGesture.DragSelect, Click(100, 100, 0, holdMs: 700, moveX: 180));
    }

    [Fact]
    public void Plain_clicks_slow_or_distant_pairs_and_over_long_drags_select_nothing()
    {
        Assert.Equal(SelectionGesture.None, Click(100, 100, 0));
        // 700 ms after the previous click, outside the 500 ms window.
        Assert.Equal(SelectionGesture.None, Click(100, 100, 700));
        // 200 px from the previous click, so no pair even though it is within time.
        Assert.Equal(SelectionGesture.None, Click(300, 100, 900));
        // Moved 200 px, but held 15 001 ms, one past the limit.
        Assert.Equal(SelectionGesture.None, Click(100, 100, 5000, holdMs: 15_001, moveX: 200));
        // A release with no press before it gives nothing.
        Assert.Equal(SelectionGesture.None, _detector.OnMouseUp(1, 1, T0));
    }
}
