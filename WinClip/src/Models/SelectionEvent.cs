using System;
using WinClip.Native;
using WinClip.Services;

namespace WinClip.Models;

/// <summary>
/// Represents a mouse selection event that triggered text detection.
/// </summary>
public sealed class SelectionEvent
{
    /// <summary>
    /// Gets the timestamp when the selection event occurred.
    /// </summary>
    public DateTime Timestamp { get; }
    
    /// <summary>
    /// Gets the cursor X coordinate when the selection was made.
    /// </summary>
    public int CursorX { get; }
    
    /// <summary>
    /// Gets the cursor Y coordinate when the selection was made.
    /// </summary>
    public int CursorY { get; }
    
    /// <summary>
    /// Gets the gesture that triggered the selection.
    /// </summary>
    public SelectionGesture Gesture { get; }

    /// <summary>
    /// Gets a value indicating whether the selection was triggered by a double-click.
    /// </summary>
    public bool IsDoubleClick => Gesture == SelectionGesture.DoubleClick;

    /// <summary>
    /// Gets a value indicating whether the selection was triggered by a single click.
    /// </summary>
    public bool IsSingleClick => Gesture == SelectionGesture.SingleClick;

    /// <summary>
    /// Gets a value indicating whether the selection was triggered by a drag-and-release gesture.
    /// </summary>
    public bool IsDragSelect => Gesture == SelectionGesture.DragSelect;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionEvent"/> class.
    /// </summary>
    /// <param name="cursorX">The X coordinate of the cursor.</param>
    /// <param name="cursorY">The Y coordinate of the cursor.</param>
    /// <param name="gesture">The gesture that triggered the selection.</param>
    public SelectionEvent(int cursorX, int cursorY, SelectionGesture gesture)
    {
        // Taken in UTC when the object is constructed, not when the mouse event itself happened.
        Timestamp = DateTime.UtcNow;
        CursorX = cursorX;
        CursorY = cursorY;
        // Exactly one of IsDoubleClick, IsSingleClick and IsDragSelect is true, matching this
        // gesture.
        Gesture = gesture;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionEvent"/> class.
    /// </summary>
    /// <param name="cursorX">The X coordinate of the cursor.</param>
    /// <param name="cursorY">The Y coordinate of the cursor.</param>
    /// <param name="isDoubleClick">Whether this was a double-click selection.</param>
    public SelectionEvent(int cursorX, int cursorY, bool isDoubleClick)
        : this(cursorX, cursorY, isDoubleClick ? SelectionGesture.DoubleClick : SelectionGesture.SingleClick)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectionEvent"/> class.
    /// </summary>
    /// <param name="cursorPosition">The cursor position when the selection was made.</param>
    /// <param name="isDoubleClick">Whether this was a double-click selection.</param>
    public SelectionEvent(POINT cursorPosition, bool isDoubleClick)
        : this(cursorPosition.x, cursorPosition.y, isDoubleClick)
    {
    }
}
