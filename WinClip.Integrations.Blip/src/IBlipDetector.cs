namespace WinClip.Integrations.Blip;

/// <summary>
/// Interface for detecting Blip installation and running state.
/// </summary>
public interface IBlipDetector
{
    /// <summary>
    /// Checks if Blip is installed on the system.
    /// </summary>
    /// <returns>True if Blip is found on the system; otherwise, false.</returns>
    bool IsInstalled();

    /// <summary>
    /// Gets the full path to the Blip executable.
    /// </summary>
    /// <returns>The full path to Blip.exe, or null if not found.</returns>
    string? GetBlipExecutablePath();

    /// <summary>
    /// Checks if Blip is currently running.
    /// </summary>
    /// <returns>True if Blip process is running; otherwise, false.</returns>
    bool IsBlipRunning();
}
