/*
 * Runs the selected text through a fixed user-supplied prompt via the AI service and leaves the
 * answer on the clipboard for manual pasting, since it keeps the default non-in-place behavior of
 * AIActionBase.
 */
using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    public class CustomPromptAction : AIActionBase
    {
        private readonly string _prompt;

        public CustomPromptAction(IAIService aiService, string prompt, IConfiguration? configuration = null)
            : base(aiService, configuration)
        {
            // Blank prompts are rejected at construction, after the base constructor has already
            // checked aiService, so a bad prompt never reaches an AI call.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new ArgumentException("Prompt cannot be null or whitespace.", nameof(prompt));
            }

            _prompt = prompt;
        }

        public override string Name => "Custom Prompt";
        public override string Description => "Process selected text with a custom AI prompt";
        public override string IconName => "CustomPrompt";

        protected override async Task<string> ProcessWithAIAsync(string selectedText)
        {
            return await AIService.ExecuteCustomPromptAsync(selectedText, _prompt);
        }
    }
}
