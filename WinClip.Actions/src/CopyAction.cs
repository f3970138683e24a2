/*
 * Copies the selection to the clipboard while meeting the STA requirement itself. An STA caller
 * calls ClipboardService.Set directly; any other thread queues the copy on the WPF application
 * dispatcher and returns a task that is completed from there.
 */
using System;
using System.Threading.Tasks;

namespace WinClip.Actions;

/// <summary>
/// Action that copies selected text to the clipboard.
/// </summary>
public class CopyAction : IAction
{
    public string Name => "Copy";
    public string Description => "Copy selected text to clipboard";
    public string IconName => "Copy";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to copy"));
            }

            // Clipboard operations need to run on STA thread (WPF requirement)
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
            {
                // We're on MTA thread, need to dispatch to UI thread
                var tcs = new System.Threading.Tasks.TaskCompletionSource<ActionResult>();
                
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    // Without a running WPF Application there is no dispatcher to marshal to, so
                    // the copy is refused rather than attempted off the STA thread.
                    return Task.FromResult(ActionResult.FailureResult("Cannot access clipboard: no UI dispatcher available"));
                }
                
                // BeginInvoke queues the copy without waiting, so the returned task stays pending
                // until the dispatcher thread runs it.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        ClipboardService.Set(selectedText);
                        tcs.SetResult(ActionResult.SuccessResult("Text copied to clipboard"));
                    }
                    catch (Exception ex)
                    {
                        // Errors here can't reach the outer catch, which has already returned, so
                        // they complete the task as a failure instead.
                        tcs.SetResult(ActionResult.FailureResult("Failed to copy text to clipboard", ex));
                    }
                }));
                
                return tcs.Task;
            }

            ClipboardService.Set(selectedText);
            return Task.FromResult(ActionResult.SuccessResult("Text copied to clipboard"));
        }
        catch (Exception ex)
        {
            // Catches failures on the calling thread, such as Set throwing after every retry finds
            // the clipboard busy.
            return Task.FromResult(ActionResult.FailureResult("Failed to copy text to clipboard", ex));
        }
    }
}
