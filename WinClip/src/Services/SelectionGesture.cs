/*
 * Four gesture kinds; None is the zero value, so an unset SelectionGesture reads as None.
 */
namespace WinClip.Services;

public enum SelectionGesture
{
    None,
    DoubleClick,
    DragSelect,
    SingleClick
}
