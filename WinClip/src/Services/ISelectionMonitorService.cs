using System;
using WinClip.Models;

namespace WinClip.Services;

/// <summary>
/// Interface for the SelectionMonitorService.
/// </summary>
public interface ISelectionMonitorService
{
    /// <summary>
    /// Event raised when a text selection is detected.
    /// </summary>
    event EventHandler<SelectionEvent> SelectionDetected;
    
    /// <summary>
    /// Gets a value indicating whether the service is running.
    /// </summary>
    bool IsRunning { get; }
    
    /// <summary>
    /// Starts monitoring for text selections.
    /// </summary>
    void Start();
    
    /// <summary>
    /// Stops monitoring for text selections.
    /// </summary>
    void Stop();
}
