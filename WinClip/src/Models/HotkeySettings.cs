using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WinClip.Models;

/// <summary>
/// Model for hotkey settings.
/// </summary>
public class HotkeySettings : INotifyPropertyChanged
{
    /// <summary>
    /// Starts empty; the constructor also assigns an empty collection, so Hotkeys is never null
    /// after construction.
    /// </summary>
    private ObservableCollection<HotkeyBinding> _hotkeys = new();
    
    /// <summary>
    /// Gets or sets the list of hotkey bindings.
    /// </summary>
    public ObservableCollection<HotkeyBinding> Hotkeys
    {
        get => _hotkeys;
        set
        {
            // Replacing the collection raises PropertyChanged; item changes only raise the
            // collection's own CollectionChanged.
            if (_hotkeys != value)
            {
                _hotkeys = value;
                OnPropertyChanged();
            }
        }
    }
    
    /// <summary>
    /// Initializes a new instance of the <see cref="HotkeySettings"/> class.
    /// </summary>
    public HotkeySettings()
    {
        // Goes through the setter, which raises PropertyChanged before any listener can be
        // attached.
        Hotkeys = new ObservableCollection<HotkeyBinding>();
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
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    
    #endregion
}
