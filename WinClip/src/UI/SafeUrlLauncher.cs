using WinClip.Actions;

namespace WinClip.UI;

/// <summary>
/// Opens a link in the browser through <see cref="BrowserService.OpenUrl"/>, answering false
/// instead of throwing when it is not an absolute http or https URL.
/// </summary>
public static class SafeUrlLauncher
{
    public static bool TryOpenHttpUrl(string url)
    {
        try
        {
            new BrowserService().OpenUrl(url);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
