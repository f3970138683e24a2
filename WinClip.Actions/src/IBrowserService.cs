namespace WinClip.Actions;

/// <summary>
/// Opens web pages in the default browser.
/// </summary>
public interface IBrowserService
{
    void OpenUrl(string url);
    string BuildSearchUrl(SearchEngineType engine, string query);
}
