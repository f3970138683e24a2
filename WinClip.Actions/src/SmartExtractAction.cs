/*
 * Finds email addresses, http(s) URLs, phone-like numbers and dotted IPv4 addresses in the
 * selection and copies them to the clipboard one per line, grouped in that order. IsRelevantFor
 * uses the same four static patterns to decide whether the action applies at all. ExecuteAsync
 * de-duplicates each kind and builds a count summary next to the result list. It retries the
 * clipboard write when it throws COMException.
 */
using System.Text.RegularExpressions;

namespace WinClip.Actions;

public class SmartExtractAction : IAction, IContextualAction
{
    public string Name => "Smart Extract";
    public string Description => "Extract emails, URLs, phone numbers, and IPs from text";
    public string IconName => "Extract";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string? selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;

        // Stops at the first pattern that matches, so at most four scans of the text.
        return EmailPattern.IsMatch(selectedText) ||
               UrlPattern.IsMatch(selectedText) ||
               PhonePattern.IsMatch(selectedText) ||
               IpPattern.IsMatch(selectedText);
    }

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to extract from"));

            var results = new List<string>();
            var categories = new List<string>();

            // Extract emails
            var emails = EmailPattern.Matches(selectedText)
                .Select(m => m.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (emails.Count > 0)
            {
                // Adds a plural "s" only for counts above one, giving "1 email" but "2 emails".
                categories.Add($"{emails.Count} email{(emails.Count > 1 ? "s" : "")}");
                results.AddRange(emails);
            }

            // Extract URLs
            var urls = UrlPattern.Matches(selectedText)
                .Select(m => m.Value.TrimEnd('.', ',', ';', ':', ')')) // Strip trailing punctuation
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (urls.Count > 0)
            {
                categories.Add($"{urls.Count} URL{(urls.Count > 1 ? "s" : "")}");
                results.AddRange(urls);
            }

            // Extract phone numbers
            var phones = PhonePattern.Matches(selectedText)
                .Select(m => m.Value)
                .Distinct()
                .ToList();
            if (phones.Count > 0)
            {
                categories.Add($"{phones.Count} phone{(phones.Count > 1 ? "s" : "")}");
                results.AddRange(phones);
            }

            // Extract IP addresses
            var ips = IpPattern.Matches(selectedText)
                .Select(m => m.Value)
                .Distinct()
                .ToList();
            if (ips.Count > 0)
            {
                categories.Add($"{ips.Count} IP{(ips.Count > 1 ? "s" : "")}");
                results.AddRange(ips);
            }

            // Fails only when all four kinds came back empty.
            if (results.Count == 0)
                return Task.FromResult(ActionResult.FailureResult("No extractable data found"));

            var output = string.Join(Environment.NewLine, results);

            // Retry loop for clipboard lock
            bool setOk = false;
            // Makes up to three attempts with a 50 ms pause after each COMException, so at most
            // 150 ms of waiting. Any other exception leaves the loop and reaches the outer catch.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    ClipboardService.Set(output, 30);
                    setOk = true;
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }

            if (!setOk)
                return Task.FromResult(ActionResult.FailureResult("Clipboard is locked — try again"));
            // Example summary: "Extracted 2 emails, 1 URL to clipboard".
            var summary = string.Join(", ", categories);
            return Task.FromResult(ActionResult.SuccessResult($"Extracted {summary} to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to extract data", ex));
        }
    }

    // ===== Patterns =====
    private static readonly Regex EmailPattern = new(
        @"[a-zA-Z0-9._%+\-]+@[a-zA-Z0-9.\-]+\.[a-zA-Z]{2,}",
        RegexOptions.Compiled);

    /// <summary>
    /// Takes http or https (any case) up to whitespace, an angle bracket, a quote, ')' or ']'.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s<>""')\]]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// An optional 1–3 digit country code with optional "+", then 3-3-4 digits with optional space,
    /// hyphen or dot separators. The area code may be in parentheses, so "+1 (555) 123-4567"
    /// matches. The lookarounds keep it from matching inside a longer run of digits.
    /// </summary>
    private static readonly Regex PhonePattern = new(
        @"(?<!\d)(?:\+?\d{1,3}[\s\-.]?)?\(?\d{3}\)?[\s\-.]?\d{3}[\s\-.]?\d{4}(?!\d)",
        RegexOptions.Compiled);

    private static readonly Regex IpPattern = new(
        @"(?<!\d)(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)(?!\d)",
        RegexOptions.Compiled);
}
