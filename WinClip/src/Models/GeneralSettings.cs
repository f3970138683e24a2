using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinClip.Models;

/// <summary>
/// Model for general application settings.
/// </summary>
public class GeneralSettings : INotifyPropertyChanged
{
    #region Private Fields
    
    /// <summary>
    /// Defaults for a new instance: notifications on, 100 history entries, minimize to tray on, and
    /// a 30-second auto-save interval.
    /// </summary>
    private bool _startWithWindows;
    private bool _runAtStartup;
    private bool _showNotifications = true;
    private int _clipboardHistorySize = 100;
    private bool _minimizeToTray = true;
    private int _autoSaveInterval = 30;
    
    #endregion
    
    #region Public Properties
    
    /// <summary>
    /// Gets or sets whether the application starts with Windows.
    /// </summary>
    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // Each setter raises PropertyChanged only when the value actually changes, so writing
            // the same value again fires no event.
            if (_startWithWindows != value)
            {
                _startWithWindows = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets whether the application runs at startup.
    /// </summary>
    public bool RunAtStartup
    {
        get => _runAtStartup;
        set
        {
            if (_runAtStartup != value)
            {
                _runAtStartup = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets whether to show notifications.
    /// </summary>
    public bool ShowNotifications
    {
        get => _showNotifications;
        set
        {
            if (_showNotifications != value)
            {
                _showNotifications = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the clipboard history size.
    /// </summary>
    public int ClipboardHistorySize
    {
        get => _clipboardHistorySize;
        set
        {
            // No range check is applied here; zero or negative sizes are stored as given.
            if (_clipboardHistorySize != value)
            {
                _clipboardHistorySize = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets whether to minimize to system tray when closing.
    /// </summary>
    public bool MinimizeToTray
    {
        get => _minimizeToTray;
        set
        {
            if (_minimizeToTray != value)
            {
                _minimizeToTray = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the auto-save interval in seconds.
    /// </summary>
    public int AutoSaveInterval
    {
        get => _autoSaveInterval;
        set
        {
            // The value is in seconds and is stored without validation; zero or negative values
            // pass through.
            if (_autoSaveInterval != value)
            {
                _autoSaveInterval = value;
                OnPropertyChanged();
            }
        }
    }
    
    #endregion
    
    #region INotifyPropertyChanged Implementation
    
    /// <summary>
    /// Event that is raised when a property value changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    
    /// <summary>
    /// Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">The name of the property that changed.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    #endregion
}
