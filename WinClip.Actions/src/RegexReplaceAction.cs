using System.Text.RegularExpressions;

namespace WinClip.Actions;

/// <summary>
/// Applies a regex find-replace on selected text. Pattern and replacement are
/// specified on the first line separated by <c>;;</c>, with the target text on
/// subsequent lines:
/// <code>pattern;;replacement</code>
/// Uses a 2-second timeout to prevent catastrophic backtracking from hanging the app.
/// </summary>
public class RegexReplaceAction : IAction
{
    private const string Separator = ";;";

    public string Name => "Regex Replace";
    public string Description => "Find and replace with regex (first line: pattern;;replacement)";
    public string IconName => "Find";
    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Split into command line and target text
            int firstNewline = selectedText.IndexOf('\n');
            // A pattern line alone with no newline is rejected; the target text starts right after
            // the first newline.
            if (firstNewline < 0)
                return Task.FromResult(ActionResult.FailureResult(
                    "Format: first line is pattern;;replacement, remaining lines are the target text"));

            // The trailing carriage return is removed so CRLF input does not add it to the
            // replacement.
            string commandLine = selectedText[..firstNewline].TrimEnd('\r');
            string targetText = selectedText[(firstNewline + 1)..];

            // Parse pattern;;replacement
            int separatorIndex = commandLine.IndexOf(Separator, StringComparison.Ordinal);
            if (separatorIndex < 0)
                return Task.FromResult(ActionResult.FailureResult(
                    "First line must contain pattern;;replacement (separate with ;;)"));

            // Only the first ";;" splits, so the replacement can itself contain ";;" but the
            // pattern cannot.
            string pattern = commandLine[..separatorIndex];
            string replacement = commandLine[(separatorIndex + Separator.Length)..];

            if (string.IsNullOrEmpty(pattern))
                return Task.FromResult(ActionResult.FailureResult("Regex pattern cannot be empty"));

            // Apply regex with timeout to prevent catastrophic backtracking
            var regex = new Regex(pattern, RegexOptions.None, TimeSpan.FromSeconds(2));
            string result = regex.Replace(targetText, replacement);

            // Count runs a second pass on the original text, after the replacement has already
            // succeeded.
            int count = regex.Matches(targetText).Count;

            ClipboardService.Set(result);
            return Task.FromResult(ActionResult.SuccessResult(
                $"Replaced {count} match{(count != 1 ? "es" : "")} — result copied to clipboard"));
        }
        catch (RegexMatchTimeoutException)
        {
            return Task.FromResult(ActionResult.FailureResult(
                "Regex timed out — pattern may cause excessive backtracking"));
        }
        catch (ArgumentException ex) when (ex.Message.Contains("parse") || ex.Message.Contains("pattern"))
        {
            return Task.FromResult(ActionResult.FailureResult(
                "Invalid regex pattern: " + ex.Message));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to apply regex replace", ex));
        }
    }
}
