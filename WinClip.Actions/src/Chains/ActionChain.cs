namespace WinClip.Actions.Chains
{
    /// <summary>
    /// A named sequence of action ids that should run back-to-back,
    /// each one operating on the clipboard produced by the previous step.
    /// </summary>
    public sealed class ActionChain
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// Ids are resolved in order when the chain runs. An empty list makes the chain
        /// unavailable.
        /// </summary>
        public List<string> ActionIds { get; set; } = new();
    }
}
