/*
 * Asks the AI service to elaborate on the selection; because IsInPlaceTransform is true,
 * AIActionBase reports SuccessWithPaste so the expanded text is pasted back over the selection.
 */
using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    public class ExpandAction : AIActionBase
    {
        public ExpandAction(IAIService aiService, IConfiguration? configuration = null)
            : base(aiService, configuration)
        {
        }

        /// <summary>Replaces selection with expanded version, as part of "fix the message" workflow.</summary>
        protected override bool IsInPlaceTransform => true;

        public override string Name => "Expand";
        public override string Description => "Expand selected text with additional details using AI";
        public override string IconName => "Expand";

        protected override async Task<string> ProcessWithAIAsync(string selectedText)
        {
            // No cancellation token is passed, so only the service's own HTTP timeout can end a
            // slow call.
            return await AIService.ExpandAsync(selectedText);
        }
    }
}
