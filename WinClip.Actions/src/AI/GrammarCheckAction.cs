/*
 * Sends the selection for grammar and style correction and, as an in-place transform, has
 * AIActionBase paste the corrected text back over it.
 */
using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    public class GrammarCheckAction : AIActionBase
    {
        public GrammarCheckAction(IAIService aiService, IConfiguration? configuration = null)
            : base(aiService, configuration)
        {
        }

        /// <summary>"Check Grammar" is a fix-in-place action: replaces selection and pastes back.</summary>
        protected override bool IsInPlaceTransform => true;

        public override string Name => "Check Grammar";
        public override string Description => "Check grammar and style of selected text using AI";
        public override string IconName => "Grammar";

        protected override async Task<string> ProcessWithAIAsync(string selectedText)
        {
            // Blank input, the AI configuration check and error mapping are all handled by
            // AIActionBase around this call.
            return await AIService.CheckGrammarAsync(selectedText);
        }
    }
}
