using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Runtime.InteropServices;

namespace WinClip.Actions;

/// <summary>
/// Service for clipboard operations with retry logic for clipboard hook interference.
/// Calls from non-STA threads are marshalled to the UI dispatcher.
/// </summary>
public class ClipboardService : IClipboardService
{
    public void SetText(string text)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            Set(text);
            return;
        }

        // Application.Current is null when no WPF application is running, for example in a console
        // host.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
        {
            throw new InvalidOperationException("Cannot access clipboard: no UI dispatcher available");
        }

        // The WPF dispatcher thread is STA; set the clipboard there.
        dispatcher.Invoke(() => Set(text));
    }
    /// <summary>
    /// Set clipboard text with retry logic to handle other apps grabbing the clipboard.
    /// 
    /// IMPORTANT: The clipboard APIs are COM components that MUST run on an STA thread.
    /// This runs on the caller's thread, so callers must be on an STA thread.
    /// </summary>
    public static void Set(string text, int retries = 30)
    {
        // Throws only after every retry has failed. TrySet is the non-throwing form.
        if (!TrySet(text, retries))
        {
            throw new ExternalException("Clipboard is busy (likely PowerToys Advanced Paste or another clipboard manager). Try disabling clipboard hooks and retry.");
        }
    }

    /// <summary>
    /// Attempt to set clipboard text on the current thread.
    /// Returns false if all retries fail (doesn't throw like Set does).
    /// </summary>
    public static bool TrySet(string text, int retries = 30)
    {
        // Small delay to let PowerToys' clipboard hook release its lock
        Thread.Sleep(20);

        for (int i = 0; i < retries; i++)
        {
            try
            {
                // Passing true keeps the data on the clipboard after this process exits.
                System.Windows.Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (Exception) when (i < retries - 1)
            {
                // Fixed backoff: 100ms per retry
                Thread.Sleep(100);
            }
            catch
            {
                return false;
            }
        }

        // Reached only when retries is zero or less, in which case no attempt is made.
        return false;
    }
}
