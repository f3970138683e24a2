using Microsoft.Extensions.Configuration;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// Base for actions that round-trip selected text through the AI service and
    /// place the result on the clipboard. Handles the common pipeline:
    /// validate → check AI configuration → call AI → write to clipboard → map
    /// exceptions to user-readable failure messages.
    ///
    /// Subclasses provide the per-action transform via ProcessWithAIAsync.
    /// Set IsInPlaceTransform = true for actions that should auto-paste back
    /// (e.g. "Check Grammar" — fix in place), false for new-content actions
    /// (the user pastes manually when ready).
    /// </summary>
    public abstract class AIActionBase : IAction
    {
        /// <summary>
        /// Null skips the configuration check and assumes the service is ready.
        /// </summary>
        private readonly IConfiguration? _configuration;

        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string IconName { get; }

        protected abstract Task<string> ProcessWithAIAsync(string selectedText);
        protected IAIService AIService { get; }

        protected AIActionBase(IAIService aiService, IConfiguration? configuration = null)
        {
            AIService = aiService ?? throw new ArgumentNullException(nameof(aiService));
            _configuration = configuration;
        }

        /// <summary>
        /// Override to true for actions whose output should auto-paste back to
        /// the source app (e.g. grammar fix, rephrase). Default is false — most
        /// AI actions produce new content that the user wants to paste manually.
        /// </summary>
        protected virtual bool IsInPlaceTransform => false;

        public bool IsAvailable() => true;

        private bool IsAIConfigured()
        {
            // Without configuration, readiness is left to the AI service, which throws on its own
            // if it is not set up.
            if (_configuration is null) return true;

            var openAIKey = _configuration["AI:OpenAI:ApiKey"];
            var claudeKey = _configuration["AI:Claude:ApiKey"];
            var lmStudioEndpoint = _configuration["AI:LMStudio:Endpoint"];
            // Ollama needs neither key nor endpoint, so choosing it is its configuration.
            var ollamaChosen = string.Equals(_configuration["AI:Provider"], "ollama", StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrWhiteSpace(_configuration["AI:Ollama:Endpoint"]);

            // Any one provider setting counts as configured. This does not check that it belongs
            // to the provider actually in use.
            return !string.IsNullOrWhiteSpace(openAIKey) || !string.IsNullOrWhiteSpace(claudeKey) || !string.IsNullOrWhiteSpace(lmStudioEndpoint) || ollamaChosen;
        }

        public async Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(selectedText))
                {
                    return ActionResult.FailureResult("No text selected to process");
                }

                if (!IsAIConfigured())
                {
                    return ActionResult.FailureResult("Set up AI in Settings → AI Features");
                }

                // No cancellation token is passed here, so cancellation only happens if the
                // service raises it itself.
                var result = await ProcessWithAIAsync(selectedText);

                if (string.IsNullOrWhiteSpace(result))
                {
                    return ActionResult.FailureResult("AI service returned empty result");
                }

                // After a clipboard-snapshot window, the target process may still be reading
                // the source text — if the write fails we surface it as a distinct state
                // rather than pretending success.
                if (!ClipboardService.TrySet(result, 30))
                {
                    // The success message carries the result behind a prefix so the caller can
                    // show it when the clipboard write fails. AutoPaste stays off because nothing
                    // was placed on the clipboard to paste.
                    return new ActionResult(
                        success: true,
                        message: $"AI_RESULT_NO_CLIPBOARD::{result}",
                        autoPaste: false);
                }

                return IsInPlaceTransform
                    ? ActionResult.SuccessWithPaste($"{Name} completed")
                    : ActionResult.SuccessResult($"{Name} — copied to clipboard");
            }
            catch (OperationCanceledException)
            {
                // Caught before the general handler so that cancelling shows a plain "Cancelled"
                // instead of an error.
                return ActionResult.FailureResult("Cancelled");
            }
            catch (ArgumentException ex)
            {
                return ActionResult.FailureResult($"{Name}: {TrimMessage(ex.Message)}", ex);
            }
            catch (InvalidOperationException ex)
            {
                // Provider-thrown errors (HTTP status, parse failure, missing key) are
                // already user-readable.
                return ActionResult.FailureResult($"{Name}: {TrimMessage(ex.Message)}", ex);
            }
            catch (Exception ex)
            {
                return ActionResult.FailureResult($"{Name}: {TrimMessage(ex.Message)}", ex);
            }
        }

        /// <summary>
        /// Shortens long error messages to 140 characters so they fit in a toast;
        /// returns "unknown error" when there is no message.
        /// </summary>
        private static string TrimMessage(string? message)
        {
            if (string.IsNullOrEmpty(message)) return "unknown error";
            const int max = 140;
            // 137 characters plus "..." makes exactly 140; a 141-character message is cut down to
            // that length.
            return message.Length <= max ? message : message.Substring(0, max - 3) + "...";
        }
    }
}
