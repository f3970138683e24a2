namespace WinClip.Actions;

public enum WrapMode
{
    /// <summary>
    /// Wrap refills text at WrapLinesAction's 80 columns; Unwrap joins all lines into one.
    /// </summary>
    Wrap,
    Unwrap
}
