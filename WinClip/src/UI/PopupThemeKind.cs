/*
 * Eleven popup theme choices; System is the zero value and therefore the default.
 */
using System.Windows;

namespace WinClip.UI;

public enum PopupThemeKind
{
    System,
    Light,
    Dark,
    Midnight,
    Charcoal,
    Slate,
    Onyx,
    Ocean,
    Forest,
    Nord,
    Monokai
}
