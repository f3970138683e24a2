/*
 * Offers Base64 decoding only for trimmed text made of Base64 characters whose length, minus line
 * breaks, is a multiple of four. It then decodes the trimmed text as UTF-8 and puts the result on
 * the clipboard.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Decodes Base64-encoded selected text and copies the decoded result.
/// </summary>
public class Base64DecodeAction : IAction, IContextualAction
{
    public string Name => "Base64 Decode";
    public string Description => "Decode Base64-encoded text";
    public string IconName => "Lock";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;

        var t = selectedText.Trim();
        // A Base64 block is four characters, so anything shorter is rejected outright.
        if (t.Length < 4) return false;

        // Base64 regex: charset + optional '=' padding; length divisible by 4 after whitespace is removed.
        if (!Regex.IsMatch(t, @"^[A-Za-z0-9+/\r\n]+=*$")) return false;

        // Line breaks that the pattern allows are removed before counting: 'QUJD\r\nREVG' becomes
        // 'QUJDREVG', 8 characters, which passes.
        var normalized = Regex.Replace(t, @"\s+", "");
        return normalized.Length % 4 == 0;
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to decode"));
            }

            // FromBase64String throws FormatException on malformed input, which is reported below
            // as invalid Base64. Bytes that aren't valid UTF-8 become replacement characters
            // rather than failing.
            var bytes = Convert.FromBase64String(selectedText.Trim());
            var decoded = Encoding.UTF8.GetString(bytes);
            ClipboardService.Set(decoded);

            return Task.FromResult(ActionResult.SuccessResult("Base64-decoded and copied to clipboard"));
        }
        catch (FormatException)
        {
            return Task.FromResult(ActionResult.FailureResult("Invalid Base64 — could not decode"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to Base64-decode text", ex));
        }
    }
}
