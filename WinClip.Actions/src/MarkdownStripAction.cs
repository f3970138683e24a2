using System.Text.RegularExpressions;

namespace WinClip.Actions;

/// <summary>
/// Strips common Markdown formatting from text, producing plain text output.
/// Removes headings, bold, italic, links, code blocks, and list markers.
/// </summary>
public class MarkdownStripAction : IAction, IContextualAction
{
    /// <summary>
    /// The detector is looser than the stripper: a single list marker, quote marker or link
    /// anywhere in the text is enough to offer this action.
    /// </summary>
    private static readonly Regex MarkdownDetectPattern = new(
        @"(?:^#{1,6}\s|\*\*|__|~~|```|^\s*[-*+]\s|^\s*\d+\.\s|^\s*>\s|\[.+\]\(.+\))",
        RegexOptions.Multiline | RegexOptions.Compiled);

    public string Name => "Strip Markdown";
    public string Description => "Remove Markdown formatting to get plain text";
    public string IconName => "Text";
    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        return MarkdownDetectPattern.IsMatch(selectedText);
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Order matters: code and links go before emphasis, so underscores or asterisks inside
            // URLs and code spans are unwrapped with their container rather than treated as
            // emphasis. Code contents are set aside behind a marker and put back after the other
            // markers are stripped, so they stay as written.
            string result = selectedText;
            var code = new List<string>();
            string SetAside(Match m) { code.Add(m.Groups[1].Value); return $"\u0001{code.Count - 1}\u0001"; }

            // Remove fenced code blocks (preserve contents)
            result = Regex.Replace(result, @"```[\w]*\r?\n([\s\S]*?)```", SetAside);

            // Remove inline code backticks
            result = Regex.Replace(result, @"`([^`]+)`", SetAside);

            // Remove images: ![alt](url)
            result = Regex.Replace(result, @"!\[([^\]]*)\]\([^)]+\)", "$1");

            // Remove links: [text](url) → text
            result = Regex.Replace(result, @"\[([^\]]+)\]\([^)]+\)", "$1");

            // Remove reference-style links: [text][ref] → text
            result = Regex.Replace(result, @"\[([^\]]+)\]\[[^\]]*\]", "$1");

            // Remove reference definitions: [ref]: url
            result = Regex.Replace(result, @"^\s*\[[^\]]+\]:\s+.*$", "", RegexOptions.Multiline);

            // Remove heading markers
            result = Regex.Replace(result, @"^#{1,6}\s+", "", RegexOptions.Multiline);

            // Remove bold+italic: ***text*** or ___text___
            result = Regex.Replace(result, @"\*{3}(.+?)\*{3}", "$1", RegexOptions.Singleline);
            // Triple markers run before double and single ones; reversing the order would leave
            // stray asterisks, e.g. "***a***" would become "*a*".
            result = Regex.Replace(result, @"_{3}(.+?)_{3}", "$1", RegexOptions.Singleline);

            // Remove bold: **text** or __text__
            result = Regex.Replace(result, @"\*{2}(.+?)\*{2}", "$1", RegexOptions.Singleline);
            result = Regex.Replace(result, @"_{2}(.+?)_{2}", "$1", RegexOptions.Singleline);

            // Remove italic: *text* or _text_
            result = Regex.Replace(result, @"\*(.+?)\*", "$1", RegexOptions.Singleline);
            // Underscores inside a word are not emphasis, so "snake_case_name" stays as it is.
            result = Regex.Replace(result, @"(?<!\w)_(.+?)_(?!\w)", "$1", RegexOptions.Singleline);

            // Remove strikethrough: ~~text~~
            result = Regex.Replace(result, @"~~(.+?)~~", "$1", RegexOptions.Singleline);

            // Remove blockquote markers
            result = Regex.Replace(result, @"^>\s?", "", RegexOptions.Multiline);

            // Remove horizontal rules
            result = Regex.Replace(result, @"^[-*_]{3,}\s*$", "", RegexOptions.Multiline);

            // Remove unordered list markers
            result = Regex.Replace(result, @"^(\s*)[-*+]\s+", "$1", RegexOptions.Multiline);

            // Remove ordered list markers
            result = Regex.Replace(result, @"^(\s*)\d+\.\s+", "$1", RegexOptions.Multiline);

            // Remove HTML tags
            result = Regex.Replace(result, @"<[^>]+>", "");

            // Put the code contents back
            result = Regex.Replace(result, @"\u0001(\d+)\u0001", m => code[int.Parse(m.Groups[1].Value)]);

            // Collapse blank lines
            result = Regex.Replace(result, @"(\r?\n){3,}", "\n\n");

            // Trimming runs before the emptiness check, so text made only of markers, such as "#
            // ", reports failure instead of copying an empty string.
            result = result.Trim();

            if (string.IsNullOrWhiteSpace(result))
                return Task.FromResult(ActionResult.FailureResult("No text remained after stripping Markdown"));

            ClipboardService.Set(result);
            return Task.FromResult(ActionResult.SuccessResult("Markdown stripped — plain text copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to strip Markdown", ex));
        }
    }
}
