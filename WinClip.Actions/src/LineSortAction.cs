/*
 * Sorts lines up or down, removes duplicates, or reverses their order, based on the mode given to
 * the constructor, then copies the lines joined with the platform newline.
 */
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to sort, deduplicate, or reverse lines of text
/// </summary>
public class LineSortAction : IAction, IContextualAction
{
    private readonly LineSortMode _mode;

    public LineSortAction(LineSortMode mode)
    {
        _mode = mode;
    }

    public string Name => _mode switch
    {
        LineSortMode.SortAscending => "Sort Lines A→Z",
        LineSortMode.SortDescending => "Sort Lines Z→A",
        LineSortMode.RemoveDuplicates => "Remove Duplicate Lines",
        LineSortMode.Reverse => "Reverse Lines",
        _ => "Sort Lines"
    };

    public string Description => _mode switch
    {
        LineSortMode.SortAscending => "Sort lines alphabetically (A to Z)",
        LineSortMode.SortDescending => "Sort lines in reverse alphabetical order (Z to A)",
        LineSortMode.RemoveDuplicates => "Remove duplicate lines, keeping first occurrence",
        LineSortMode.Reverse => "Reverse the order of lines",
        _ => "Sort lines"
    };

    public string IconName => "Sort";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        // Text with no '\n' is a single line, so the action is not offered for it.
        return selectedText.Contains('\n');
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Empty lines are kept, so a trailing newline adds one empty line. "b\na\n" becomes
            // three lines, and sorting A→Z gives "", "a", "b".
            var lines = selectedText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var originalCount = lines.Length;

            // All comparisons ignore case by ordinal value. OrderBy keeps equal lines in their
            // original order. Distinct keeps the first copy, so "A\na\nB" becomes "A\nB".
            IEnumerable<string> sorted = _mode switch
            {
                LineSortMode.SortAscending => lines.OrderBy(l => l, StringComparer.OrdinalIgnoreCase),
                LineSortMode.SortDescending => lines.OrderByDescending(l => l, StringComparer.OrdinalIgnoreCase),
                LineSortMode.RemoveDuplicates => lines.Distinct(StringComparer.OrdinalIgnoreCase),
                LineSortMode.Reverse => lines.Reverse(),
                _ => lines
            };

            var result = sorted.ToArray();
            // Lines are joined with Environment.NewLine, so the output's line endings can differ
            // from the input's.
            var resultText = string.Join(Environment.NewLine, result);

            ClipboardService.Set(resultText, 30);

            var message = _mode switch
            {
                LineSortMode.SortAscending => $"Sorted {originalCount} lines A→Z",
                LineSortMode.SortDescending => $"Sorted {originalCount} lines Z→A",
                LineSortMode.RemoveDuplicates => $"Removed {originalCount - result.Length} duplicate{(originalCount - result.Length != 1 ? "s" : "")} ({result.Length} unique lines)",
                LineSortMode.Reverse => $"Reversed {originalCount} lines",
                _ => "Lines processed"
            };

            return Task.FromResult(ActionResult.SuccessResult(message));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to process lines", ex));
        }
    }
}
