using System.Diagnostics;

namespace WinClip.Actions;

/// <summary>
/// Starts a process or hands a document or link to the shell.
/// </summary>
public interface IProcessLauncher
{
    void Start(ProcessStartInfo startInfo);
}
