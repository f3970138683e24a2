/*
 * Saves the selection to the injected SnippetStore under a name built from its opening characters
 * and reports the store's new count.
 */
namespace WinClip.Actions;

public class SnippetAction : IAction
{
    private readonly SnippetStore _store;

    public SnippetAction(SnippetStore store)
    {
        _store = store;
    }

    public string Name => "Save Snippet";
    public string Description => "Save selected text as a reusable snippet";
    public string IconName => "Snippet";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return Task.FromResult(ActionResult.FailureResult("No text to save as snippet"));

        // Use first 30 chars as the name
        var name = selectedText.Length <= 30
            ? selectedText.ReplaceLineEndings(" ").Trim()
            : selectedText[..27].ReplaceLineEndings(" ").Trim() + "...";

        // False means the file was not written. The store's in-memory list may still hold the new
        // snippet.
        if (!_store.Add(name, selectedText))
            return Task.FromResult(ActionResult.FailureResult("Snippet could not be written to the snippets file"));
        return Task.FromResult(ActionResult.SuccessResult($"Snippet saved ({_store.Count} total)"));
    }
}
