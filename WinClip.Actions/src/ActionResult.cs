namespace WinClip.Actions;

/// <summary>
/// Result of an action execution.
/// </summary>
/// <param name="Success">True if the action completed successfully.</param>
/// <param name="Message">Optional message describing the result.</param>
/// <param name="Error">Optional error if the action failed.</param>
/// <param name="AutoPaste">If true, the CLI should send Ctrl+V after copying to clipboard.</param>
public class ActionResult
{
    /// <summary>
    /// Success and Error are independent; a failure may carry only Message and no Exception, as the
    /// validation failures in the actions do.
    /// </summary>
    public bool Success { get; }
    public string? Message { get; }
    public Exception? Error { get; }

    /// <summary>
    /// If true, caller should send Ctrl+V (paste) after this action completes.
    /// </summary>
    public bool AutoPaste { get; }

    /// <summary>
    /// Nothing here rejects a failure without a message or a success carrying an Error. The static
    /// factories are the usual way to build consistent results.
    /// </summary>
    public ActionResult(bool success, string? message = null, Exception? error = null, bool autoPaste = false)
    {
        Success = success;
        Message = message;
        Error = error;
        AutoPaste = autoPaste;
    }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static ActionResult SuccessResult(string? message = null) => new(true, message);

    /// <summary>
    /// Creates a successful result that signals the caller should auto-paste.
    /// </summary>
    public static ActionResult SuccessWithPaste(string? message = null) => new(true, message, null, autoPaste: true);

    /// <summary>
    /// Creates a failure result.
    /// </summary>
    public static ActionResult FailureResult(string message, Exception? error = null) => new(false, message, error);
}
