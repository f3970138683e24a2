/*
 * Computes word, character and line counts for the selection and reports them in the result
 * message without touching the clipboard.
 */
namespace WinClip.Actions
{
    public class WordCountAction : IAction
    {
        public string Name => "Word Count";
        public string Description => "Count words and characters in selected text";
        public string IconName => "Calculator";
        public bool IsPro => true;

        public bool IsAvailable() => true;

        public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    return Task.FromResult(ActionResult.FailureResult("No text selected to count"));
                }

                var charCount = selectedText.Length;
                // char.IsWhiteSpace covers more characters than the word split below, so a
                // non-breaking space is excluded here but does not separate words.
                var charNoSpacesCount = selectedText.Count(c => !char.IsWhiteSpace(c));
                var wordCount = selectedText.Split(
                    new[] { ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries).Length;
                // Splitting on CR and LF separately turns "\r\n" into an extra empty piece, which
                // the blank-line filter drops; e.g. "a b\r\n\r\nc" gives 2 lines and 3 words.
                var lineCount = selectedText
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.None)
                    .Count(line => !string.IsNullOrWhiteSpace(line));

                return Task.FromResult(ActionResult.SuccessResult(
                    $"Words: {wordCount}, Characters: {charCount}, Characters (no spaces): {charNoSpacesCount}, Lines: {lineCount}"));
            }
            catch (Exception exception)
            {
                return Task.FromResult(ActionResult.FailureResult("Failed to count words and characters", exception));
            }
        }
    }
}
