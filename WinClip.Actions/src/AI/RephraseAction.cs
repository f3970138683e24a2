using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// Sends the selection to the service to be reworded and pastes the new wording over it.
    /// </summary>
    public class RephraseAction : AIActionBase
    {
        public RephraseAction(IAIService aiService, IConfiguration? configuration = null)
            : base(aiService, configuration)
        {
        }

        /// <summary>Rephrase replaces the selection, like grammar fixes.</summary>
        protected override bool IsInPlaceTransform => true;

        public override string Name => "Rephrase";
        public override string Description => "Rephrase selected text using AI";
        public override string IconName => "Rephrase";

        protected override async Task<string> ProcessWithAIAsync(string selectedText)
        {
            return await AIService.RephraseAsync(selectedText);
        }
    }
}
