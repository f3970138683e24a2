using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Windows;
using System.Windows.Controls;
using WinClip.Models;

namespace WinClip.Services;

/// <summary>
/// Owns the tray icon, so callers must dispose it to remove the icon.
/// </summary>
public interface ITrayIconService : IDisposable
{
    void Initialize();
    void UpdateStatus(bool enabled);
}
