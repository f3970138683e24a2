/*
 * Builds a request URL for the public qrserver.com QR service with the selection as its data
 * parameter. It opens that URL through the injected IBrowserService, so the image is produced by
 * the service and shown in the browser.
 */
using System;
using System.Net;

namespace WinClip.Actions;

/// <summary>
/// Generates a QR code from the selected text by opening a browser to a free
/// QR code generation service.
/// </summary>
public class QrCodeAction : IAction
{
    private readonly IBrowserService _browserService;

    public QrCodeAction(IBrowserService browserService)
    {
        _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
    }

    public string Name => "QR Code";
    public string Description => "Generate a QR code from selected text";
    public string IconName => "QrCode";
    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Texts over 2,000 characters are rejected before encoding; the limit counts
            // characters, not encoded length.
            if (selectedText.Length > 2000)
                return Task.FromResult(ActionResult.FailureResult(
                    "Text too long for QR code (max 2,000 characters)"));

            // UrlEncode turns spaces into '+' and escapes '&' and '=', so the text stays inside
            // the data parameter.
            string encoded = WebUtility.UrlEncode(selectedText);
            string url = $"https://api.qrserver.com/v1/create-qr-code/?size=400x400&data={encoded}";

            _browserService.OpenUrl(url);
            return Task.FromResult(ActionResult.SuccessResult("QR code opened in browser"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to generate QR code", ex));
        }
    }
}
