namespace WinClip.Actions;

/// <summary>
/// Prefixes each line of the selected text with a sequential line number
/// and copies the result to the clipboard. The source is untouched —
/// paste-in-place replaces it with the numbered version.
/// </summary>
public class AddLineNumbersAction : IAction, IContextualAction
{
    public string Name => "Add Line Numbers";
    public string Description => "Prefix each line with a sequential number";
    public string IconName => "List";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        // Only shows for multi-line selections
        return selectedText.Contains('\n');
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected"));
            }

            // Split preserving line endings info
            var lines = selectedText.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None);
            // Pad width is the digit count of the last line number. For example, 120 lines gives
            // width 3, so line 7 renders as "  7  text" and lines up with "120  text".
            var width = lines.Length.ToString().Length;

            // Capacity is only a hint. It counts the number, two spaces and the original text, but
            // not the newline that AppendLine adds.
            var sb = new System.Text.StringBuilder(selectedText.Length + lines.Length * (width + 2));
            for (int i = 0; i < lines.Length; i++)
            {
                var number = (i + 1).ToString().PadLeft(width);
                // AppendLine uses Environment.NewLine, so the output line endings do not follow
                // the input's. A selection ending in a newline yields an empty last element, which
                // is numbered too.
                sb.Append(number).Append("  ").AppendLine(lines[i]);
            }

            // Trim the trailing newline we just added so paste doesn't insert blank last line
            ClipboardService.Set(sb.ToString().TrimEnd('\r', '\n'));

            return Task.FromResult(ActionResult.SuccessResult(
                $"Numbered {lines.Length} lines — copied to clipboard"));
        }
        catch (System.Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to add line numbers", ex));
        }
    }
}
