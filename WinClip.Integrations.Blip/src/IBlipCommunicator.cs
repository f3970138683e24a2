namespace WinClip.Integrations.Blip;

/// <summary>
/// Interface for communicating with Blip application via IPC (Named Pipes).
/// </summary>
public interface IBlipCommunicator
{
    /// <summary>
    /// Sends a note request to Blip via Named Pipes IPC.
    /// </summary>
    /// <param name="request">The note request to send.</param>
    /// <returns>True if the note was sent successfully; otherwise, false.</returns>
    /// <exception cref="ArgumentNullException">Thrown when request is null.</exception>
    Task<bool> SendNoteAsync(BlipNoteRequest request);

    /// <summary>
    /// Checks if the Blip IPC pipe is available (Blip is running and listening).
    /// </summary>
    /// <returns>True if Blip is listening on the pipe; otherwise, false.</returns>
    bool IsPipeAvailable();

    /// <summary>
    /// Launches Blip if it's not running.
    /// </summary>
    /// <returns>True if Blip was launched successfully; otherwise, false.</returns>
    Task<bool> LaunchBlipAsync();
}
