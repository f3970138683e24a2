/*
 * Percent-encodes the selection for use in a URL and copies it to the clipboard. Blank input fails
 * before encoding.
 */
namespace WinClip.Actions;

public class UrlEncodeAction : IAction
{
    public string Name => "URL Encode";
    public string Description => "Encode selected text for URL usage";
    public string IconName => "Link";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to encode"));

            // Spaces become "+" rather than "%20", so "a b&c" becomes "a+b%26c".
            var result = System.Net.WebUtility.UrlEncode(selectedText);

            ClipboardService.Set(result, 30);
            return Task.FromResult(ActionResult.SuccessResult("Text URL-encoded and copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to URL-encode text", ex));
        }
    }
}
