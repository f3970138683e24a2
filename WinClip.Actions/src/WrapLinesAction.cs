/*
 * Either word-wraps the selection at 80 columns or joins it into one line, depending on the
 * WrapMode given at construction, and writes the result to the clipboard. Wrapping keeps paragraph
 * breaks but rebuilds every line ending with Environment.NewLine, whatever endings the input used.
 */
using System.Text;

namespace WinClip.Actions
{
    public class WrapLinesAction : IAction
    {
        private readonly WrapMode _mode;
        private const int WrapWidth = 80;

        public WrapLinesAction(WrapMode mode) => _mode = mode;

        public string Name => _mode switch
        {
            WrapMode.Wrap => $"Wrap Lines ({WrapWidth} cols)",
            WrapMode.Unwrap => "Unwrap to Single Line",
            _ => "Wrap Lines"
        };

        public string Description => _mode switch
        {
            WrapMode.Wrap => $"Word-wrap text at {WrapWidth} characters per line",
            WrapMode.Unwrap => "Join all lines into a single continuous line",
            _ => "Wrap or unwrap text"
        };

        public string IconName => "Wrap";

        public bool IsAvailable() => true;

        public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(selectedText))
                    return Task.FromResult(ActionResult.FailureResult("No text selected"));

                string result;

                // Any mode other than Unwrap takes the wrapping branch below.
                if (_mode == WrapMode.Unwrap)
                {
                    // Join all lines: trim each line, join with spaces, remove empty lines.
                    var lines = selectedText
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0);
                    // E.g. "  a \n\n b\r\n" splits into "  a ", "", " b", "", which trims and
                    // filters to "a b".
                    result = string.Join(" ", lines);
                }
                else
                {
                    result = WordWrap(selectedText, WrapWidth);
                }

                ClipboardService.Set(result, 30);

                var msg = _mode == WrapMode.Wrap
                    ? $"Wrapped at {WrapWidth} columns"
                    : "Unwrapped to single line";

                return Task.FromResult(ActionResult.SuccessResult($"{msg} — copied to clipboard"));
            }
            catch (Exception ex)
            {
                return Task.FromResult(ActionResult.FailureResult("Failed to wrap/unwrap text", ex));
            }
        }

        private static string WordWrap(string text, int maxWidth)
        {
            // Four newlines in a row yield an empty paragraph, which is kept below as an extra
            // blank line rather than dropped.
            var paragraphs = text.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None);
            var wrapped = new List<string>();

            foreach (var paragraph in paragraphs)
            {
                // Single line breaks inside a paragraph count as spaces, so short existing lines
                // are reflowed together.
                var words = paragraph.Split(
                    new[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);

                if (words.Length == 0)
                {
                    wrapped.Add("");
                    continue;
                }

                var sb = new StringBuilder();
                int currentLineLength = 0;

                foreach (var word in words)
                {
                    // A word longer than maxWidth is never split; it just occupies a line of its
                    // own past the limit.
                    if (currentLineLength == 0)
                    {
                        sb.Append(word);
                        currentLineLength = word.Length;
                    }
                    else if (currentLineLength + 1 + word.Length <= maxWidth)
                    {
                        // The 1 in the check counts the joining space: with 75 characters on the
                        // line, a 4-letter word fits (80) but a 5-letter word (81) starts a new
                        // line.
                        sb.Append(' ').Append(word);
                        currentLineLength += 1 + word.Length;
                    }
                    else
                    {
                        // AppendLine ends the line with Environment.NewLine, and the word's length
                        // becomes the new line's count.
                        sb.AppendLine();
                        sb.Append(word);
                        currentLineLength = word.Length;
                    }
                }

                wrapped.Add(sb.ToString());
            }

            // Paragraphs are rejoined with one blank line between them.
            return string.Join(Environment.NewLine + Environment.NewLine, wrapped);
        }
    }
}
