using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WinClip.Actions;

/// <summary>
/// Entry in clipboard history.
/// </summary>
public sealed record ClipboardEntry(string Text, DateTime Timestamp)
{
    /// <summary>
    /// Returns a preview of the text (first 47 chars with ellipsis if longer than 50).
    /// </summary>
    public string Preview => Text.Length > 50
        ? Text[..47].ReplaceLineEndings(" ") + "..."
        : Text.ReplaceLineEndings(" ");
}

/// <summary>
/// Clipboard history storage with optional persistence.
/// </summary>
public class ClipboardHistory
{
    private readonly int _maxEntries;
    private readonly string? _filePath;
    private readonly List<ClipboardEntry> _entries = new();
    /// <summary>
    /// Guards _entries and the file write. Every public member takes it, and SaveToDiskNoThrow
    /// relies on its caller holding it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Creates a clipboard history storage.
    /// </summary>
    /// <param name="maxEntries">Maximum number of entries to keep.</param>
    /// <param name="filePath">Optional file path for persistence.</param>
    public ClipboardHistory(int maxEntries = 50, string? filePath = null)
    {
        _maxEntries = maxEntries;
        _filePath = filePath;
        // A missing, empty or unreadable file leaves the history empty. Load errors never reach
        // the caller.
        LoadFromDisk();
    }

    /// <summary>
    /// Number of entries in history.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_lock)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>
    /// Adds an entry to the history. An existing duplicate is moved to the top.
    /// </summary>
    public void Add(string text)
    {
        lock (_lock)
        {
            // Remove duplicate if exists
            _entries.RemoveAll(e => e.Text == text);

            // Add to front
            _entries.Insert(0, new ClipboardEntry(text, DateTime.UtcNow));

            // Trim to max
            while (_entries.Count > _maxEntries)
            {
                // Entries are newest-first, so trimming from the end drops the oldest.
                _entries.RemoveAt(_entries.Count - 1);
            }

            // Saving under the lock keeps file writes in the same order as the in-memory changes.
            // The disk I/O holds the lock meanwhile.
            SaveToDiskNoThrow();
        }
    }

    /// <summary>
    /// Gets all entries, most recent first.
    /// </summary>
    public IReadOnlyList<ClipboardEntry> GetAll()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can enumerate it while other threads Add or Clear.
            return _entries.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Gets an entry by index (0 = most recent).
    /// </summary>
    public ClipboardEntry? GetAt(int index)
    {
        lock (_lock)
        {
            return index >= 0 && index < _entries.Count ? _entries[index] : null;
        }
    }

    /// <summary>
    /// Clears all history.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            SaveToDiskNoThrow();
        }
    }

    private void LoadFromDisk()
    {
        if (string.IsNullOrWhiteSpace(_filePath)) return;

        try
        {
            var json = HistoryFileProtector.ReadOrNull(_filePath);
            if (string.IsNullOrEmpty(json)) return;

            var entries = JsonSerializer.Deserialize<List<ClipboardEntry>>(json);
            if (entries != null)
            {
                lock (_lock)
                {
                    _entries.Clear();
                    // The file stores newest first, so Take keeps the newest entries when the cap
                    // is lower than the saved count.
                    _entries.AddRange(entries.Take(_maxEntries));
                }
            }
        }
        catch
        {
            // Ignore load errors, start fresh
        }
    }

    private void SaveToDiskNoThrow()
    {
        if (string.IsNullOrWhiteSpace(_filePath)) return;

        try
        {
            // Serializes the live list, so this must only run inside _lock.
            var json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true });
            HistoryFileProtector.Write(_filePath, json);
        }
        catch
        {
            // Ignore save errors
        }
    }
}
