using WinClip.Actions;

namespace WinClip.Core.Services;

/// <summary>
/// The actions the app offers, built-in and from extensions, keyed by name.
/// </summary>
public interface IActionRegistry
{
    /// <exception cref="InvalidOperationException">An action with the same name is already registered.</exception>
    void RegisterAction(IAction action);
    void UnregisterAction(string name);
    IAction? GetAction(string name);
    /// <summary>All actions, in the order they were registered.</summary>
    IEnumerable<IAction> GetAllActions();
}
