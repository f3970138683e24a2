/*
 * Turns the selection into a lowercase, hyphen-separated slug and copies it to the clipboard.
 * ExecuteAsync fails on blank input, or when nothing is left after GenerateSlug filters the text.
 */
namespace WinClip.Actions;

public class SlugifyAction : IAction
{
    public string Name => "Slugify";
    public string Description => "Convert text to a URL-friendly slug";
    public string IconName => "Link";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to slugify"));

            var slug = GenerateSlug(selectedText);
            // Input made only of symbols or non-Latin letters passes the first check but slugifies
            // to nothing, for example "!!!" or Greek text becomes "".
            if (string.IsNullOrWhiteSpace(slug))
                return Task.FromResult(ActionResult.FailureResult("No valid characters remain after slugifying"));

            ClipboardService.Set(slug, 30);
            return Task.FromResult(ActionResult.SuccessResult("Slug copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to slugify text", ex));
        }
    }

    /// <summary>
    /// FormD splits accented letters into a base letter plus non-spacing marks, which are dropped.
    /// The text is then recomposed, lowercased and stripped to ASCII letters, digits, whitespace
    /// and hyphens, and each run of whitespace or hyphens becomes one hyphen, with end hyphens
    /// trimmed. Example: "Café  Über-Nacht!" becomes "Cafe  Uber-Nacht!", then "cafe  uber-nacht",
    /// then "cafe-uber-nacht".
    /// </summary>
    private static string GenerateSlug(string text)
    {
        // 1. Remove diacritics
        var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
        var chars = new System.Text.StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                chars.Append(c);
        }

        // 2. Lowercase, strip disallowed chars, collapse spaces/hyphens
        return System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(
                chars.ToString()
                     .Normalize(System.Text.NormalizationForm.FormC)
                     .ToLowerInvariant(),
                @"[^a-z0-9\s\-]", ""),
            @"[\s\-]+", "-")
            .Trim('-');
    }
}
