// STAND-IN, not the library: the WPF-UI package is not served here, so this file gives the app the two
// names SettingsWindow uses, with no behaviour of their own. The Settings window's look comes from the
// brushes App.ApplyWpfUiTheme() sets.

namespace Wpf.Ui.Controls
{
    /// <summary>Stand-in for WPF-UI's FluentWindow: a plain WPF window.</summary>
    public class FluentWindow : System.Windows.Window
    {
    }
}

namespace Wpf.Ui.Appearance
{
    /// <summary>Gives the namespace SettingsWindow imports a member; nothing uses it.</summary>
    internal static class StandIn
    {
    }
}
