using System.Diagnostics;
using System.Net;

namespace WinClip.Actions;

/// <summary>
/// Service for common browser operations.
/// </summary>
public class BrowserService : IBrowserService
{
    /// <summary>
    /// Opens a URL in the default browser, after verifying the scheme is http/https.
    /// Refuses javascript:, file:, data:, smb:, ms-*: and other dangerous schemes that
    /// would otherwise be handed to the OS shell.
    /// </summary>
    public void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentNullException(nameof(url), "URL cannot be null or empty");
        }

        // Only absolute http and https URIs reach the shell. Relative input and every other scheme
        // throw ArgumentException.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(
                "URL must be a valid absolute http or https URL",
                nameof(url));
        }

        // The parsed AbsoluteUri is passed rather than the raw string, so the shell receives the
        // escaped, normalized form.
        var startInfo = new ProcessStartInfo
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// Builds a search URL for the specified engine and query.
    /// </summary>
    /// <param name="engine">The search engine to use.</param>
    /// <param name="query">The search query.</param>
    /// <returns>The complete search URL.</returns>
    public string BuildSearchUrl(SearchEngineType engine, string query)
    {
        // A non-null but whitespace-only query also throws ArgumentNullException.
        if (string.IsNullOrWhiteSpace(query))
        {
            throw new ArgumentNullException(nameof(query), "Query cannot be null or empty");
        }

        var config = SearchEngineConfig.GetConfig(engine);
        // UrlEncode turns spaces into '+' and escapes reserved characters, e.g. "a b&c" becomes
        // "a+b%26c".
        var encodedQuery = WebUtility.UrlEncode(query);
        return config.BuildUrl(encodedQuery);
    }
}
