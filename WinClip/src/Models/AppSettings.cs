using WinClip;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinClip.Models;

/// <summary>
/// Model for application settings.
/// </summary>
public class AppSettings : INotifyPropertyChanged
{
    #region Private Fields
    
    /// <summary>
    /// Each section starts from its own constructor defaults, so a new AppSettings never has a null
    /// section.
    /// </summary>
    private GeneralSettings _generalSettings = new();
    private ActionSettings _actionSettings = new();
    private HotkeySettings _hotkeySettings = new();
    private AppearanceSettings _appearanceSettings = new();
    
    #endregion
    
    #region Public Properties
    
    /// <summary>
    /// Gets or sets the general settings.
    /// </summary>
    public GeneralSettings GeneralSettings
    {
        get => _generalSettings;
        set
        {
            // Reference comparison, so assigning an equal but separate object still raises
            // PropertyChanged.
            if (_generalSettings != value)
            {
                _generalSettings = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the action settings.
    /// </summary>
    public ActionSettings ActionSettings
    {
        get => _actionSettings;
        set
        {
            if (_actionSettings != value)
            {
                _actionSettings = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the hotkey settings.
    /// </summary>
    public HotkeySettings HotkeySettings
    {
        get => _hotkeySettings;
        set
        {
            if (_hotkeySettings != value)
            {
                _hotkeySettings = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Gets or sets the appearance settings.
    /// </summary>
    public AppearanceSettings AppearanceSettings
    {
        get => _appearanceSettings;
        set
        {
            if (_appearanceSettings != value)
            {
                _appearanceSettings = value;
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
    
    #region Methods
    
    /// <summary>
    /// Creates a deep copy of this settings object.
    /// </summary>
    /// <returns>A new settings object with the same values.</returns>
    public AppSettings Clone()
    {
        // Each section is rebuilt field by field, so edits to the clone never reach this instance.
        // Any property later added to a section must also be copied here, or the clone silently
        // falls back to that property's default.
        var clone = new AppSettings
        {
            GeneralSettings = new GeneralSettings
            {
                StartWithWindows = GeneralSettings.StartWithWindows,
                RunAtStartup = GeneralSettings.RunAtStartup,
                ShowNotifications = GeneralSettings.ShowNotifications,
                ClipboardHistorySize = GeneralSettings.ClipboardHistorySize,
                MinimizeToTray = GeneralSettings.MinimizeToTray,
                AutoSaveInterval = GeneralSettings.AutoSaveInterval
            },
            
            ActionSettings = new ActionSettings()
        };
        
        // Clone actions: a fresh ActionSettings starts with the default actions, which are
        // cleared first so the clone holds exactly the copied ones.
        clone.ActionSettings.Actions.Clear();
        foreach (var action in ActionSettings.Actions)
        {
            clone.ActionSettings.Actions.Add(new ActionItem
            {
                Name = action.Name,
                Trigger = action.Trigger,
                Command = action.Command,
                Enabled = action.Enabled
            });
        }
        
        // Clone hotkeys
        clone.HotkeySettings = new HotkeySettings();
        
        // Bindings are copied one by one so the clone owns separate HotkeyBinding objects rather
        // than shared references.
        foreach (var hotkey in HotkeySettings.Hotkeys)
        {
            clone.HotkeySettings.Hotkeys.Add(new HotkeyBinding
            {
                Name = hotkey.Name,
                Command = hotkey.Command,
                Key = hotkey.Key,
                Modifiers = hotkey.Modifiers,
                Enabled = hotkey.Enabled
            });
        }
        
        // Clone appearance settings
        clone.AppearanceSettings = new AppearanceSettings
        {
            Theme = AppearanceSettings.Theme,
            AccentColor = AppearanceSettings.AccentColor,
            FontSize = AppearanceSettings.FontSize,
            WindowOpacity = AppearanceSettings.WindowOpacity
        };
        
        return clone;
    }
    
    /// <summary>
    /// Creates a new settings object with default values.
    /// </summary>
    /// <returns>A new settings object with default values.</returns>
    public static AppSettings CreateDefault()
    {
        // Each section is assigned explicitly, giving the same defaults as the field initializers
        // through the public setters.
        return new AppSettings
        {
            GeneralSettings = new GeneralSettings(),
            ActionSettings = new ActionSettings(),
            HotkeySettings = new HotkeySettings(),
            AppearanceSettings = new AppearanceSettings()
        };
    }
    
    #endregion
}
