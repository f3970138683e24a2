using System.Windows;

namespace WinClip.Actions.Chains
{
    /// <summary>
    /// Wraps an <see cref="ActionChain"/> as a regular IAction. Executes each
    /// step in order; the clipboard after each step becomes the input to the
    /// next step's selectedText. Returns success if every step succeeded.
    /// </summary>
    public sealed class ChainAction : IAction
    {
        private readonly ActionChain _chain;
        private readonly Func<string, IAction?> _resolver;

        /// <param name="chain">The chain definition.</param>
        /// <param name="resolver">Maps an action id (e.g. "smart_split") to its IAction instance. Must NOT
        /// return another ChainAction unless you want nested chains (which is allowed but unusual).</param>
        public ChainAction(ActionChain chain, Func<string, IAction?> resolver)
        {
            _chain = chain ?? throw new ArgumentNullException(nameof(chain));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        public string Name => _chain.Name;
        /// <summary>
        /// With no description, the steps are listed, e.g. "Chain: a → b".
        /// </summary>
        public string Description => _chain.Description ?? $"Chain: {string.Join(" → ", _chain.ActionIds)}";
        public string IconName => "Chain";

        /// <summary>
        /// A chain with no steps is hidden from availability. ExecuteAsync still guards against
        /// that case as well.
        /// </summary>
        public bool IsAvailable() => _chain.ActionIds.Count > 0;

        public async Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        {
            if (_chain.ActionIds.Count == 0)
                return ActionResult.FailureResult($"Chain '{Name}' has no steps");

            var current = selectedText;

            // Steps run one after another and the chain stops at the first failure; steps already
            // run are not undone.
            for (int i = 0; i < _chain.ActionIds.Count; i++)
            {
                var stepName = _chain.ActionIds[i];
                // An unknown id is only found when its turn comes, so earlier steps have already
                // run by then.
                var step = _resolver(stepName);
                if (step is null)
                    return ActionResult.FailureResult(
                        $"Chain '{Name}' step {i + 1} references unknown action '{stepName}'");

                try
                {
                    // The same context is passed to every step.
                    var r = await step.ExecuteAsync(current, context);
                    if (!r.Success)
                        return ActionResult.FailureResult(
                            $"Chain '{Name}' failed at step {i + 1} ({stepName}): {r.Message ?? "unspecified error"}",
                            r.Error);

                    // Read the clipboard the step just produced (if any) and feed it forward.
                    // If the step didn't write to clipboard (e.g. a consumer that only displayed
                    // its output), keep using the previous `current`.
                    if (i < _chain.ActionIds.Count - 1)
                    {
                        try
                        {
                            var clipNow = System.Windows.Clipboard.GetText();
                            // An empty clipboard keeps the previous input, so a step that cleared
                            // it is treated as having written nothing.
                            if (!string.IsNullOrEmpty(clipNow))
                                current = clipNow;
                        }
                        catch
                        {
                            // Clipboard may be locked by a paste in progress — keep previous value.
                        }
                    }
                }
                catch (Exception ex)
                {
                    return ActionResult.FailureResult(
                        $"Chain '{Name}' threw at step {i + 1} ({stepName}): {ex.Message}", ex);
                }
            }

            // Success always asks for an auto-paste, even when the last step did not paste on its
            // own.
            return ActionResult.SuccessWithPaste($"Ran chain: {Name}");
        }
    }
}
