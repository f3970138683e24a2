/*
 * Converts the whole selection, untrimmed, to UTF-8 bytes and then to Base64 text, which replaces
 * the clipboard contents; whitespace-only input is refused.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Encodes selected text as Base64 and copies the result to the clipboard.
/// </summary>
public class Base64EncodeAction : IAction
{
    public string Name => "Base64 Encode";
    public string Description => "Encode selected text as Base64";
    public string IconName => "Lock";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to encode"));
            }

            // Surrounding spaces are encoded too: ' a' gives 'IGE=', while 'a' alone gives 'YQ=='.
            var bytes = Encoding.UTF8.GetBytes(selectedText);
            var encoded = Convert.ToBase64String(bytes);

            ClipboardService.Set(encoded);
            return Task.FromResult(ActionResult.SuccessResult("Base64-encoded and copied to clipboard"));
        }
        catch (Exception ex)
        {
            // A clipboard that stays busy makes Set throw, which lands here as a failure carrying
            // the exception.
            return Task.FromResult(ActionResult.FailureResult("Failed to Base64-encode text", ex));
        }
    }
}
