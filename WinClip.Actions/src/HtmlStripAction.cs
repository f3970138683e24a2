/*
 * Turns HTML-like text into plain text and copies it to the clipboard. Block tags become newlines,
 * all remaining tags are removed, entities are decoded, and runs of spaces and blank lines are
 * collapsed.
 */
using System.Net;
using System.Text.RegularExpressions;
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to strip HTML tags and decode entities to plain text
/// </summary>
public class HtmlStripAction : IAction, IContextualAction
{
    /// <summary>
    /// Needs a letter, '/' or '!' right after '&lt;', so "x &lt; 5" does not count as HTML, while
    /// "&lt;b&gt;", "&lt;/p&gt;" and "&lt;!--" do.
    /// </summary>
    private static readonly Regex TagPattern = new(@"<[a-zA-Z/!][^>]*>", RegexOptions.Compiled);
    private static readonly Regex AllTagsPattern = new(@"<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex WhitespaceCollapsePattern = new(@"[ \t]+", RegexOptions.Compiled);
    /// <summary>
    /// Matches three or more line breaks in a row (two or more blank lines) and is replaced with
    /// exactly one blank line.
    /// </summary>
    private static readonly Regex BlankLinesPattern = new(@"(\r?\n){3,}", RegexOptions.Compiled);

    public string Name => "Strip HTML";
    public string Description => "Remove HTML tags and decode entities to plain text";
    public string IconName => "Code";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        return TagPattern.IsMatch(selectedText);
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Replace block-level tags with newlines before stripping
            var result = Regex.Replace(selectedText, @"<\s*(br|hr)\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
            // Both opening and closing block tags become newlines, so "<p>a</p><p>b</p>" keeps a
            // and b on separate lines after stripping.
            result = Regex.Replace(result, @"<\s*/?\s*(p|div|h[1-6]|li|tr|blockquote|pre)\b[^>]*>", "\n", RegexOptions.IgnoreCase);

            // Strip remaining tags
            result = AllTagsPattern.Replace(result, "");

            // Decode HTML entities
            result = WebUtility.HtmlDecode(result);

            // Collapse whitespace (preserve newlines)
            result = WhitespaceCollapsePattern.Replace(result, " ");

            // Collapse excessive blank lines
            result = BlankLinesPattern.Replace(result, "\n\n");

            // Trim lines
            result = result.Trim();

            // Whitespace is collapsed before this check, so input made only of tags, such as
            // "<div></div>", fails here instead of copying an empty string.
            if (string.IsNullOrWhiteSpace(result))
                return Task.FromResult(ActionResult.FailureResult("No text remained after stripping HTML"));

            ClipboardService.Set(result, 30);
            return Task.FromResult(ActionResult.SuccessResult("HTML stripped — plain text copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to strip HTML", ex));
        }
    }
}
