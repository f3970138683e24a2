/*
 * Decodes percent-escaped text and copies the result to the clipboard. IsRelevantFor offers the
 * action only when the text holds at least one "%" followed by two hex digits.
 */
namespace WinClip.Actions;

public class UrlDecodeAction : IAction, IContextualAction
{
    public string Name => "URL Decode";
    public string Description => "Decode URL-encoded text";
    public string IconName => "Link";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string? selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        // Check if it potentially contains URL encoded characters like %20, %2F, %3A
        return System.Text.RegularExpressions.Regex.IsMatch(selectedText, @"%[0-9A-Fa-f]{2}");
    }

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to decode"));

            // WebUtility.UrlDecode also turns "+" into a space, so "a+b%20c" becomes "a b c", even
            // when the "+" was meant literally.
            var result = System.Net.WebUtility.UrlDecode(selectedText);

            ClipboardService.Set(result, 30);
            return Task.FromResult(ActionResult.SuccessResult("Text URL-decoded and copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to URL-decode text", ex));
        }
    }
}
