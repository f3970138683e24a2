/*
 * Exposes a shared ClipboardHistory as an action, so saving the selection goes through its
 * deduplication, size limit and persistence.
 */
using System;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Action that saves selected text to clipboard history.
/// </summary>
public class ClipboardHistoryAction : IAction
{
    private readonly ClipboardHistory _history;

    public ClipboardHistoryAction(ClipboardHistory history)
    {
        _history = history;
    }

    public string Name => "Clipboard History";
    public string Description => "Save to clipboard history";
    public string IconName => "History";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            return Task.FromResult(ActionResult.FailureResult("No text to save"));
        }

        _history.Add(selectedText);
        // Count is read after Add, so the message includes this entry. Saving text that is already
        // in the history doesn't raise the count, since Add moves the duplicate to the top.
        return Task.FromResult(ActionResult.SuccessResult($"Saved to history ({_history.Count} items)"));
    }
}
