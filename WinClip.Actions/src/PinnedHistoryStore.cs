using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WinClip.Actions;

/// <summary>
/// An entry in the pinned-item history: the pasted text and when it was pinned.
/// </summary>
public sealed record PinnedEntry(string Text, DateTime PinnedAt)
{
    /// <summary>
    /// Short preview for display, truncating long text.
    /// </summary>
    public string Preview =>
        Text.Length > 50 ? Text[..47].ReplaceLineEndings(" ") + "..." : Text.ReplaceLineEndings(" ");
}

/// <summary>
/// Persistent history of pinned items (newest first), stored as JSON at the given file path.
/// Thread-safe via lock. Duplicate text is deduplicated, moving the entry to the front.
/// </summary>
public class PinnedHistoryStore
{
    private readonly string _filePath;
    private readonly List<PinnedEntry> _entries = new();
    private readonly object _lock = new();

    /// <summary>
    /// Load runs inside the constructor without the lock, since no other thread can see the
    /// instance yet.
    /// </summary>
    public PinnedHistoryStore(string filePath)
    {
        _filePath = filePath;
        Load();
    }

    /// <summary>
    /// Number of entries currently stored.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock) return _entries.Count;
        }
    }

    /// <summary>
    /// Pins the given text, prepending it to the list. Deduplicates: if text already exists,
    /// the old entry is removed and the text is added fresh at the front.
    /// </summary>
    public void Add(string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        lock (_lock)
        {
            // Text is matched by exact ordinal equality, so at most one entry per text exists
            // after an Add and the re-added text takes a new timestamp.
            _entries.RemoveAll(e => e.Text == text);
            _entries.Insert(0, new PinnedEntry(text, DateTime.UtcNow));
            // Save runs while the lock is held, so the file always reflects one consistent list
            // state, at the cost of doing I/O under the lock.
            Save();
        }
    }

    /// <summary>
    /// Removes all entries matching the given text.
    /// </summary>
    public bool Remove(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        lock (_lock)
        {
            bool removed = _entries.RemoveAll(e => e.Text == text) > 0;
            if (removed) Save();
            return removed;
        }
    }

    /// <summary>
    /// Returns true if any entry matches the given text.
    /// </summary>
    public bool Contains(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        lock (_lock)
        {
            return _entries.Any(e => e.Text == text);
        }
    }

    /// <summary>
    /// Returns a snapshot of all entries (newest first).
    /// </summary>
    public IReadOnlyList<PinnedEntry> GetAll()
    {
        lock (_lock)
        {
            // A copy is returned so callers can enumerate it while other threads keep changing the
            // store.
            return _entries.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Clears all entries.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
    }

    private void Load()
    {
        try
        {
            var json = HistoryFileProtector.ReadOrNull(_filePath);
            // A missing or empty file leaves the history empty rather than failing.
            if (string.IsNullOrEmpty(json)) return;

            // Loaded entries are trusted as-is; duplicates or ordering in the file are not
            // re-checked.
            var loaded = JsonSerializer.Deserialize<List<PinnedEntry>>(json);
            if (loaded != null)
            {
                _entries.AddRange(loaded);
            }
        }
        catch (Exception)
        {
            // Corrupted or unreadable file — start fresh, don't crash.
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
            HistoryFileProtector.Write(_filePath, json);
        }
        catch (Exception)
        {
            // Swallow IO errors — history file loss should never crash an action.
        }
    }
}
