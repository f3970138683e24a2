namespace WinClip.Actions;

/// <summary>
/// An action offered in the popup for the selected text.
/// </summary>
public interface IAction
{
    /// <summary>Unique display name; the registry, pins and settings refer to actions by it.</summary>
    string Name { get; }
    string Description { get; }
    /// <summary>Key of the glyph the popup shows for the action.</summary>
    string IconName { get; }
    bool IsAvailable();
    Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null);
}
