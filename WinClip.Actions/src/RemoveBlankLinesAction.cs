/*
 * Removes empty and whitespace-only lines from multi-line text and copies the rest to the
 * clipboard joined with Environment.NewLine.
 */
namespace WinClip.Actions;

/// <summary>
/// Strips all empty and whitespace-only lines from the selected text, producing
/// a compact, dense list. Useful for cleaning up pasted code or data.
/// </summary>
public class RemoveBlankLinesAction : IAction, IContextualAction
{
    public string Name => "Remove Blank Lines";
    public string Description => "Strip empty and whitespace-only lines";
    public string IconName => "Clean";
    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        return selectedText.Contains('\n');  // only multi-line text
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Splitting on both CRLF and LF counts a trailing newline as a blank line: "a\n\nb\n"
            // gives "a", "", "b" and "", so two blank lines are reported removed.
            string[] lines = selectedText.Split(["\r\n", "\n"], StringSplitOptions.None);
            int originalCount = lines.Length;

            string[] nonBlankLines = lines
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToArray();

            // When nothing is blank, the clipboard is left unchanged and the result still reports
            // success.
            if (nonBlankLines.Length == originalCount)
                return Task.FromResult(ActionResult.SuccessResult("No blank lines found"));

            // Mixed CRLF and LF endings in the input all become Environment.NewLine in the output.
            string result = string.Join(Environment.NewLine, nonBlankLines);

            ClipboardService.Set(result);
            int removed = originalCount - nonBlankLines.Length;
            return Task.FromResult(ActionResult.SuccessResult(
                $"Removed {removed} blank line{(removed != 1 ? "s" : "")} ({nonBlankLines.Length} remaining)"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to remove blank lines", ex));
        }
    }
}
