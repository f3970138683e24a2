namespace WinClip.Actions;

/// <summary>
/// Selects the Name, the indentation and the success message of JsonFormatAction.
/// </summary>
public enum JsonFormatMode
{
    Prettify,
    Minify
}
