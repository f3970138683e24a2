using System;
using System.Diagnostics;

namespace WinClip.Actions;

/// <summary>
/// Opens the selected text as a URL in the system's default web browser.
/// Validates the URL format and restricts to http/https protocols.
/// </summary>
public class OpenUrlAction : IAction, IContextualAction
{
    public string Name => "Open URL";
    public string Description => "Open URL in default browser";
    public string IconName => "Globe";
    public bool IsAvailable() => true;

    /// <summary>
    /// Used only to decide whether to offer the action; ExecuteAsync does its own parsing and
    /// scheme check.
    /// </summary>
    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;

        string trimmed = selectedText.Trim();

        // Contains :// — likely a full URL
        if (trimmed.Contains("://")) return true;

        // Starts with www. — likely a web URL
        if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) return true;

        // No spaces and contains a dot plus valid URI format
        if (!trimmed.Contains(' ') && trimmed.Contains('.') && Uri.TryCreate("https://" + trimmed, UriKind.Absolute, out var probe) && probe.Host.Contains('.'))
            return true;

        return false;
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to open"));
            }

            string url = selectedText.Trim();

            // Try parsing as-is; if that fails, try prefixing https://
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                url = "https://" + url;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    return Task.FromResult(ActionResult.FailureResult("Selected text is not a valid URL"));
                }
            }

            // Only http and https reach the shell; other absolute URIs such as file: or mailto:
            // are refused even though they parse.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return Task.FromResult(ActionResult.FailureResult("URL must use http or https protocol"));
            }

            var processInfo = new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            };

            Process.Start(processInfo);

            return Task.FromResult(ActionResult.SuccessResult($"Opened {uri.AbsoluteUri}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to open URL", ex));
        }
    }
}
