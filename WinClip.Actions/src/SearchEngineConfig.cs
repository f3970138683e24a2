using System.Collections.Generic;

namespace WinClip.Actions;

/// <summary>
/// Configuration for a single web search engine: display name and URL template.
/// The template must contain a <c>{query}</c> placeholder which is replaced
/// with the URL-encoded search terms.
/// </summary>
public class SearchEngineConfig
{
    /// <summary>Engine type identifier matching <see cref="SearchEngineType"/>.</summary>
    public required SearchEngineType Type { get; init; }

    /// <summary>Display name shown in the UI (e.g. "Google").</summary>
    public required string Name { get; init; }

    /// <summary>
    /// URL template with <c>{query}</c> placeholder, e.g.
    /// <c>https://www.google.com/search?q={query}</c>.
    /// </summary>
    public required string UrlTemplate { get; init; }

    /// <summary>
    /// All three properties are required, so object initializers must set them; this constructor
    /// only gives the strings a non-null start.
    /// </summary>
    private SearchEngineConfig()
    {
        Name = string.Empty;
        UrlTemplate = string.Empty;
    }

    /// <summary>
    /// Default built-in configurations for known search engines, keyed by type.
    /// </summary>
    public static readonly Dictionary<SearchEngineType, SearchEngineConfig> Defaults = new()
    {
        [SearchEngineType.Google] = new SearchEngineConfig
        {
            Type = SearchEngineType.Google,
            Name = "Google",
            UrlTemplate = "https://www.google.com/search?q={query}"
        },
        [SearchEngineType.Bing] = new SearchEngineConfig
        {
            Type = SearchEngineType.Bing,
            Name = "Bing",
            UrlTemplate = "https://www.bing.com/search?q={query}"
        },
        [SearchEngineType.DuckDuckGo] = new SearchEngineConfig
        {
            Type = SearchEngineType.DuckDuckGo,
            Name = "DuckDuckGo",
            UrlTemplate = "https://duckduckgo.com/?q={query}"
        }
    };

    /// <summary>
    /// Gets the built-in default <see cref="SearchEngineConfig"/> for the given type.
    /// </summary>
    public static SearchEngineConfig GetConfig(SearchEngineType type) => Defaults[type];

    /// <summary>
    /// Builds the final search URL by replacing the <c>{query}</c> placeholder
    /// with the provided query string.
    /// </summary>
    public string BuildUrl(string query) => UrlTemplate.Replace("{query}", query);
}
