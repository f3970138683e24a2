using System.Diagnostics;

namespace WinClip.Actions;

/// <summary>
/// Production implementation of <see cref="IProcessLauncher"/> that delegates to
/// <see cref="Process"/> for real shell execution.
/// </summary>
public sealed class ProcessLauncher : IProcessLauncher
{
    /// <inheritdoc/>
    public void Start(ProcessStartInfo startInfo) => Process.Start(startInfo);
}
