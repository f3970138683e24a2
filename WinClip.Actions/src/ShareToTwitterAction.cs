using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Opens Twitter/X web compose with selected text pre-filled.
/// URL-encodes text and passes it to <see cref="Process.Start"/> for default browser open.
/// </summary>
public class ShareToTwitterAction : IAction
{
    public string Name => "Share to Twitter/X";
    public string Description => "Share selected text on Twitter/X";
    public string IconName => "Twitter";
    public bool IsPro => true;
    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to share"));

            // Truncate to Twitter's 280 character limit before encoding
            string trimmed = selectedText.Length > 280
                ? selectedText[..277] + "..."
                : selectedText;

            // EscapeDataString encodes spaces as %20 and reserved characters, so the text cannot
            // break out of the query parameter.
            string encoded = Uri.EscapeDataString(trimmed);
            string url = $"https://twitter.com/intent/tweet?text={encoded}";

            // Validate it's a proper http/https URL before opening
            if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
                (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps))
            {
                return Task.FromResult(ActionResult.FailureResult("Generated Twitter URL is invalid"));
            }

            var psi = new ProcessStartInfo
            {
                FileName = parsed.AbsoluteUri,
                UseShellExecute = true
            };

            Process.Start(psi);
            return Task.FromResult(ActionResult.SuccessResult("Opened Twitter compose"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to open Twitter compose", ex));
        }
    }
}
