namespace WinClip.Services;

/// <summary>
/// The licensing clock: the wall clock, held back so it never reads earlier
/// than a time this machine has already observed. Setting the system date
/// backwards therefore does not lengthen the trial.
/// </summary>
public static class MonotonicClock
{
    /// <summary>
    /// The clock to read with now: <paramref name="wallNow"/> unless the device
    /// has already been observed above it, in which case that observation.
    /// </summary>
    public static DateTime Effective(DateTime wallNow, DateTime? lastSeen)
        => lastSeen is { } seen && seen > wallNow ? seen : wallNow;
}
