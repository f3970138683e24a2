using WinClip.Actions;

namespace WinClip.Integrations.Blip;

/// <summary>
/// Action for sending selected text to Blip note-taking application.
/// This integration enables WinClip to send clipboard content to Blip,
/// a productivity-focused note-taking tool for Windows.
/// </summary>
public class BlipAction : IAction
{
    private readonly IBlipDetector _detector;
    private readonly IBlipCommunicator _communicator;
    private readonly BlipActionSettings _settings;

    /// <summary>
    /// Initializes a new instance of the <see cref="BlipAction"/> class.
    /// </summary>
    /// <param name="detector">The Blip detector service.</param>
    /// <param name="communicator">The Blip communicator service.</param>
    /// <param name="settings">Optional action settings.</param>
    public BlipAction(
        IBlipDetector detector,
        IBlipCommunicator communicator,
        BlipActionSettings? settings = null)
    {
        // The settings may be null and fall back to defaults that include both source fields, but
        // a missing detector or communicator is rejected here so every later call can rely on
        // them.
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
        _communicator = communicator ?? throw new ArgumentNullException(nameof(communicator));
        _settings = settings ?? new BlipActionSettings();
    }

    /// <summary>
    /// Gets the unique name identifier for this action.
    /// </summary>
    public string Name => "Send to Blip";

    /// <summary>
    /// Gets the name of the icon resource to display for this action.
    /// </summary>
    public string IconName => "blip-logo";

    /// <summary>
    /// Gets a brief description of what this action does.
    /// </summary>
    public string Description => "Send selected text to Blip note-taking app";

    /// <summary>
    /// Determines whether this action is currently available for execution.
    /// </summary>
    /// <returns>True if Blip is installed; otherwise, false.</returns>
    public bool IsAvailable()
    {
        // This is the same check ExecuteAsync repeats, because availability may have changed
        // between showing the action and running it.
        return _detector.IsInstalled();
    }

    /// <summary>
    /// Executes the Blip action with the specified text.
    /// </summary>
    /// <param name="selectedText">The text selected by the user.</param>
    /// <param name="context">Optional context information about the action execution.</param>
    /// <returns>A task representing the asynchronous operation, with an <see cref="ActionResult"/>.</returns>
    public async Task<ActionResult> ExecuteAsync(
        string selectedText,
        ActionContext? context = null)
    {
        // Validate input
        if (string.IsNullOrWhiteSpace(selectedText))
        {
            return ActionResult.FailureResult("No text selected");
        }

        // Check if Blip is installed
        if (!_detector.IsInstalled())
        {
            return ActionResult.FailureResult("Blip is not installed");
        }

        // Create note request with the selected text and, if enabled in the settings,
        // the source metadata taken from the context.
        var noteRequest = new BlipNoteRequest
        {
            Text = selectedText,
            SourceApp = _settings.IncludeSourceApp && context != null ? context.SourceApp : null,
            SourceUrl = _settings.IncludeSourceUrl && context != null ? context.SourceUrl : null
        };

        // A false return from the first send leads to the clipboard-and-launch fallback, while
        // anything thrown by the communicator or the launch ends up in the catch below as a
        // failure result.
        try
        {
            // Attempt to send text via IPC (Named Pipes)
            if (await _communicator.SendNoteAsync(noteRequest))
            {
                return ActionResult.SuccessResult("Note sent to Blip");
            }

            // IPC failed (Blip not running, busy or error).
            // Copy text to clipboard BEFORE launching so it's not lost if Blip is slow to start
            try
            {
                // The clipboard write happens before the launch because the launch can wait up to
                // three seconds, and the text has to be on hand for a manual paste even if the
                // retry fails.
                System.Windows.Clipboard.SetText(selectedText);
            }
            catch
            {
                // Clipboard write failed — proceed anyway; launching Blip
                // will still give the user a chance to paste manually.
                // This is acceptable as clipboard is often locked by the source application.
            }

            // LaunchBlipAsync also returns true when Blip was already running and its pipe
            // answers, so in that case this acts as a second send attempt with no launch.
            if (await _communicator.LaunchBlipAsync())
            {
                // Blip launched or focused, retry IPC
                if (await _communicator.SendNoteAsync(noteRequest))
                {
                    return ActionResult.SuccessResult("Note sent to Blip");
                }
            }
            else
            {
                // The launch failed, or its pipe never came up: the note was not sent.
                return ActionResult.FailureResult("Could not open Blip — the note was not sent");
            }

            // IPC still unavailable — text is on clipboard for manual paste
            return ActionResult.SuccessResult("Blip opened — paste with Ctrl+V");
        }
        catch (Exception ex)
        {
            return ActionResult.FailureResult("Error sending note to Blip", ex);
        }
    }
}
