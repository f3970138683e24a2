namespace WinClip.Actions.AI
{
    /// <summary>
    /// Text processing through the configured AI provider.
    /// </summary>
    public interface IAIService
    {
        /// <summary>
        /// RephraseAction and SummarizeAction pass no token, so their calls receive
        /// CancellationToken.None.
        /// </summary>
        Task<string> SummarizeAsync(string text, CancellationToken cancellationToken = default);
        Task<string> CheckGrammarAsync(string text, CancellationToken cancellationToken = default);
        Task<string> RephraseAsync(string text, CancellationToken cancellationToken = default);
        Task<string> ExpandAsync(string text, CancellationToken cancellationToken = default);
        Task<string> ExecuteCustomPromptAsync(string text, string prompt, CancellationToken cancellationToken = default);
    }
}
