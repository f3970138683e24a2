/*
 * Measures the selection and copies a multi-line report to the clipboard. The report covers
 * characters, words, unique words, average word length, sentences, paragraphs, lines and an
 * estimated reading time. A short word/sentence/time summary is returned as the result message.
 */
using System.Text.RegularExpressions;

namespace WinClip.Actions;

public class TextStatsAction : IAction
{
    /// <summary>
    /// Runs of word characters and apostrophes, so "don't" counts as one word. The \b anchors leave
    /// out a leading or trailing apostrophe.
    /// </summary>
    private static readonly Regex WordPattern = new(
        @"\b[\w']+\b",
        RegexOptions.Compiled);

    /// <summary>
    /// A sentence ends at one or more of . ! ? followed by whitespace or end of text. "Hi!!! Ok."
    /// counts 2, while the dot in "3.14" does not count.
    /// </summary>
    private static readonly Regex SentencePattern = new(
        @"[.!?]+(?:\s|$)",
        RegexOptions.Compiled);

    // Average reading speed: 238 words per minute
    private const double WordsPerMinute = 238.0;

    public string Name => "Text Statistics";
    public string Description => "Detailed text analysis: words, sentences, reading time, and more";
    public string IconName => "Statistics";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to analyze"));

            // Character counts
            var totalChars = selectedText.Length;
            var charsNoSpaces = selectedText.Count(c => !char.IsWhiteSpace(c));

            // Word count
            var words = WordPattern.Matches(selectedText);
            var wordCount = words.Count;
            var uniqueWords = words.Select(m => m.Value.ToLowerInvariant()).Distinct().Count();

            // Sentence count
            var sentenceCount = SentencePattern.Matches(selectedText).Count;
            // Text with words but no terminal punctuation, such as "hello world", still reports
            // one sentence.
            if (sentenceCount == 0 && wordCount > 0)
                sentenceCount = 1; // At least one sentence if there are words

            // Paragraph count (blocks separated by blank lines)
            var lines = selectedText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            var lineCount = lines.Length;
            // A paragraph break is a blank line, possibly holding whitespace. Because \s also
            // matches \r, "\r\n\r\n" splits as well.
            var paragraphs = Regex.Split(selectedText, @"\n\s*\n")
                .Count(p => !string.IsNullOrWhiteSpace(p));
            if (paragraphs == 0 && wordCount > 0)
                paragraphs = 1;

            // Reading time
            var minutes = wordCount / WordsPerMinute;
            var readingTime = minutes < 1.0
                ? $"{Math.Max(1, (int)Math.Ceiling(minutes * 60))} sec"
                : $"{minutes:F1} min";

            // Average word length
            var avgWordLength = wordCount > 0 
                ? words.Average(m => m.Value.Length) 
                : 0;

            var result = string.Join(Environment.NewLine,
                $"Characters:    {totalChars:N0}",
                $"Chars (no ws): {charsNoSpaces:N0}",
                $"Words:         {wordCount:N0}",
                $"Unique words:  {uniqueWords:N0}",
                $"Avg word len:  {avgWordLength:F1}",
                $"Sentences:     {sentenceCount:N0}",
                $"Paragraphs:    {paragraphs:N0}",
                $"Lines:         {lineCount:N0}",
                $"Reading time:  ~{readingTime}"
            );

            ClipboardService.Set(result, 30);
            return Task.FromResult(ActionResult.SuccessResult(
                $"{wordCount:N0} words, {sentenceCount} sentences, ~{readingTime} read"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to compute text statistics", ex));
        }
    }
}
