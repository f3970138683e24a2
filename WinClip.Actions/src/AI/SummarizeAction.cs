using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// Sends the selection to the service for a summary; the summary is new content, so it goes to
    /// the clipboard for the user to paste.
    /// </summary>
    public class SummarizeAction : AIActionBase
    {
        public SummarizeAction(IAIService aiService, IConfiguration? configuration = null)
            : base(aiService, configuration)
        {
        }

        public override string Name => "Summarize";
        public override string Description => "Summarize selected text using AI";
        public override string IconName => "Summarize";

        protected override async Task<string> ProcessWithAIAsync(string selectedText)
        {
            return await AIService.SummarizeAsync(selectedText);
        }
    }
}
