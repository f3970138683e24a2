using System.Diagnostics;
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to compose email with selected text
/// </summary>
public class EmailAction : IAction
{
    private readonly IProcessLauncher _processLauncher;

    /// <summary>
    /// Initializes a new instance of the <see cref="EmailAction"/> class with a default process launcher.
    /// </summary>
    public EmailAction() : this(new ProcessLauncher())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmailAction"/> class with a specified process launcher.
    /// </summary>
    public EmailAction(IProcessLauncher processLauncher)
    {
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
    }

    public string Name => "Email";
    public string Description => "Compose email with selected text";
    public string IconName => "Email";

    public bool IsAvailable()
    {
        return true;
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to email"));
            }

            // URL-encode the entire content for mailto: link
            var encodedText = Uri.EscapeDataString(selectedText);
            var mailtoUri = $"mailto:?body={encodedText}";

            var startInfo = new ProcessStartInfo
            {
                FileName = mailtoUri,
                UseShellExecute = true
            };

            _processLauncher.Start(startInfo);

            return Task.FromResult(ActionResult.SuccessResult("Email client opened"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to open email client", ex));
        }
    }
}
