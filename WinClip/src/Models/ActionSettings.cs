using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinClip.Models;

/// <summary>
/// Model for action settings.
/// </summary>
public class ActionSettings : INotifyPropertyChanged
{
    /// <summary>
    /// Starts empty; the constructor replaces it with the default actions.
    /// </summary>
    private ObservableCollection<ActionItem> _actions = new();
    
    /// <summary>
    /// Gets or sets the list of actions.
    /// </summary>
    public ObservableCollection<ActionItem> Actions
    {
        get => _actions;
        set
        {
            // Compares references only. Swapping in another collection raises PropertyChanged, but
            // adding or removing items does not; those changes come through the collection's own
            // CollectionChanged event.
            if (_actions != value)
            {
                _actions = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="ActionSettings"/> class.
    /// </summary>
    public ActionSettings()
    {
        // Initialize with default actions
        Actions = new ObservableCollection<ActionItem>
        {
            new ActionItem
            {
                // Each default action's Command holds a regex that is matched against text when
                // Trigger is "TextPattern".
                Name = "Open URL in Browser",
                Trigger = "TextPattern",
                Command = @"https?://.*",
                Enabled = true
            },
            new ActionItem
            {
                Name = "Format Phone Number",
                Trigger = "TextPattern",
                Command = @"\d{3}-\d{3}-\d{4}",
                Enabled = true
            }
        };
    }
    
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
        // A null propertyName tells listeners that every property may have changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    #endregion
}
