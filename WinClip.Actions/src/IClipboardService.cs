namespace WinClip.Actions;

/// <summary>
/// Writes text to the clipboard.
/// </summary>
public interface IClipboardService
{
    void SetText(string text);
}
