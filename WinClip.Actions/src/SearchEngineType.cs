namespace WinClip.Actions;

/// <summary>
/// The built-in search engines; WebSearch:DefaultSearchEngine names one of them.
/// </summary>
public enum SearchEngineType
{
    Google,
    Bing,
    DuckDuckGo
}
