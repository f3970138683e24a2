/*
 * Converts in both directions and copies the result to the clipboard. A 10- or 13-digit number is
 * read as Unix seconds or milliseconds and shown as a local date with its offset. Other text that
 * DateTimeOffset can parse becomes Unix seconds. IsRelevantFor applies the same two tests to the
 * trimmed text.
 */
using System.Text.RegularExpressions;

namespace WinClip.Actions;

public class TimestampConvertAction : IAction, IContextualAction
{
    /// <summary>
    /// Only exactly 10 or 13 digits count as an epoch; other digit lengths are not read as Unix
    /// timestamps.
    /// </summary>
    private static readonly Regex UnixPattern = new(
        @"^\s*(\d{10}|\d{13})\s*$", // 10 = seconds, 13 = milliseconds
        RegexOptions.Compiled);

    public string Name => "Timestamp Convert";
    public string Description => "Convert between Unix timestamps and readable dates";
    public string IconName => "Clock";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string? selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        var text = selectedText.Trim();
        return UnixPattern.IsMatch(text) || DateTimeOffset.TryParse(text, out _);
    }

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            var text = selectedText.Trim();

            if (UnixPattern.IsMatch(text) && long.TryParse(text, out var timestamp))
            {
                DateTimeOffset dto;
                string unit;

                // The digit count alone picks the unit, since the pattern allows only the two
                // lengths.
                if (text.Length == 13) // Milliseconds
                {
                    dto = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);
                    unit = "ms";
                }
                else // Seconds
                {
                    dto = DateTimeOffset.FromUnixTimeSeconds(timestamp);
                    unit = "s";
                }

                // "zzz" appends the local UTC offset, such as "+02:00".
                var result = dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz");
                ClipboardService.Set(result, 30);
                return Task.FromResult(ActionResult.SuccessResult($"Epoch ({unit}) → {result}"));
            }
            
            // Parsing follows the current culture. Text without an offset is taken as local time.
            // ToUnixTimeSeconds drops any fraction of a second.
            if (DateTimeOffset.TryParse(text, out var dt))
            {
                var epoch = dt.ToUnixTimeSeconds();
                var resultStr = epoch.ToString();
                ClipboardService.Set(resultStr, 30);
                return Task.FromResult(ActionResult.SuccessResult($"Date → {resultStr} (Unix seconds)"));
            }

            return Task.FromResult(ActionResult.FailureResult("Could not parse as timestamp or date"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to convert timestamp", ex));
        }
    }
}
