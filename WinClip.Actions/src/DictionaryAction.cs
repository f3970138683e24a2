/*
 * Opens a Dictionary.com lookup page for short selections of up to three space-separated words,
 * through the browser service given to the constructor.
 */
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to look up word definition on Dictionary.com
/// </summary>
public class DictionaryAction : IAction, IContextualAction
{
    private readonly IBrowserService _browserService;

    /// <summary>
    /// Initializes a new instance of the <see cref="DictionaryAction"/> class with the specified browser service.
    /// </summary>
    public DictionaryAction(IBrowserService browserService)
    {
        _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
    }

    public string Name => "Define";
    public string Description => "Look up word definition on Dictionary.com";
    public string IconName => "Dictionary";
    public bool IsPro => true;

    public bool IsAvailable()
    {
        return true;
    }

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        var trimmed = selectedText.Trim();
        // Only the space character separates words, so tabs or newlines do not split them. "big
        // red dog" counts 3 and is relevant, while "a b c d" counts 4 and is not.
        var wordCount = trimmed.Split([' '], StringSplitOptions.RemoveEmptyEntries).Length;
        return wordCount <= 3;
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to look up"));
            }

            // URL-encode the selected text
            var encodedText = System.Net.WebUtility.UrlEncode(selectedText.Trim());
            // WebUtility.UrlEncode turns spaces into '+' and percent-encodes reserved characters,
            // so "ice cream" becomes ice+cream in the path.
            var url = $"https://www.dictionary.com/browse/{encodedText}";

            _browserService.OpenUrl(url);

            // The message shows the text as it was selected, without the trim used for the URL.
            return Task.FromResult(ActionResult.SuccessResult($"Looking up definition for '{selectedText}' on Dictionary.com"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to open Dictionary.com", ex));
        }
    }
}
