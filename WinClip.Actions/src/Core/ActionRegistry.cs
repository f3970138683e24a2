using WinClip.Actions;

namespace WinClip.Core.Services;

/// <summary>
/// Thread-safe registry shared by the app, the extension manager and the settings window.
/// </summary>
public sealed class ActionRegistry : IActionRegistry
{
    private readonly List<IAction> _actions = new();
    private readonly object _lock = new();

    public void RegisterAction(IAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_lock)
        {
            // Names are compared ordinally, so "Foo" and "foo" count as different actions. The
            // check and the add share one lock, so two threads cannot both register the same name.
            if (_actions.Any(a => a.Name == action.Name))
                throw new InvalidOperationException($"An action named '{action.Name}' is already registered.");
            _actions.Add(action);
        }
    }

    public void UnregisterAction(string name)
    {
        // Removing a name that is not registered does nothing.
        lock (_lock) _actions.RemoveAll(a => a.Name == name);
    }

    public IAction? GetAction(string name)
    {
        lock (_lock) return _actions.FirstOrDefault(a => a.Name == name);
    }

    public IEnumerable<IAction> GetAllActions()
    {
        // Returns a copy, so callers can enumerate it while other threads register or unregister
        // actions.
        lock (_lock) return _actions.ToList();
    }
}
