namespace WinClip.Actions;

/// <summary>
/// An action offered only when the selected text suits it.
/// </summary>
public interface IContextualAction
{
    bool IsRelevantFor(string selectedText);
}
