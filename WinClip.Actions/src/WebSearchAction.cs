/*
 * Opens a browser search for the selected text using the engine named in configuration, with
 * Google as the fallback. Building the URL and opening it are both left to IBrowserService; this
 * action only picks the engine and turns the outcome into an ActionResult, completing
 * synchronously through Task.FromResult.
 */
using Microsoft.Extensions.Configuration;

namespace WinClip.Actions
{
    public class WebSearchAction : IAction
    {
        private readonly IBrowserService _browserService;
        private readonly IConfiguration _configuration;

        public WebSearchAction(IBrowserService browserService, IConfiguration configuration)
        {
            _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public string Name => "Web Search";
        public string Description => "Search for selected text using configured search engine";
        public string IconName => "Search";

        public bool IsAvailable() => true;

        public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    return Task.FromResult(ActionResult.FailureResult("Selected text cannot be null or empty"));
                }

                // Read on each execution, so a changed setting applies to the next search.
                var searchEngineSetting = _configuration["WebSearch:DefaultSearchEngine"];
                var searchEngine = SearchEngineType.Google;

                // Enum.TryParse without ignoreCase is case-sensitive: a value that differs from a
                // SearchEngineType member only in letter case is not matched, and the Google
                // default stays.
                if (!string.IsNullOrWhiteSpace(searchEngineSetting) &&
                    Enum.TryParse<SearchEngineType>(searchEngineSetting, out var parsedEngine))
                {
                    searchEngine = parsedEngine;
                }

                var searchUrl = _browserService.BuildSearchUrl(searchEngine, selectedText);
                _browserService.OpenUrl(searchUrl);

                // The message uses the enum member name, e.g. "Opened Google search".
                return Task.FromResult(ActionResult.SuccessResult($"Opened {searchEngine} search"));
            }
            catch (Exception exception)
            {
                // Any exception from the browser service becomes a failed result rather than a
                // faulted task.
                return Task.FromResult(ActionResult.FailureResult("Failed to open web search", exception));
            }
        }
    }
}
