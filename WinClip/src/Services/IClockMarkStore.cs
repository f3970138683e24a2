using System;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace WinClip.Services;

/// <summary>
/// Abstraction over the on-disk clock integrity mark used by trial-expiry tampering detection.
/// Lets unit tests substitute an in-memory store without touching the real registry.
/// </summary>
public interface IClockMarkStore
{
    /// <summary>High-water UTC timestamp, or null when no mark is present/readable.</summary>
    DateTime? LastSeenUtc { get; }

    /// <summary>
    /// Attempts to persist <paramref name="value"/> as the new high-water mark.
    /// Returns true on success; callers must NOT advance the in-memory high-water mark if it fails.
    /// </summary>
    bool TryPersistLastSeenUtc(DateTime value);
}
