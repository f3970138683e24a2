using System.IO;
using System.Text.Json;

namespace WinClip.Actions;

public sealed record Snippet(string Name, string Text, DateTime CreatedAt);

public class SnippetStore
{
    private readonly string _filePath;
    /// <summary>
    /// Newest first. Names are unique after Add, and every access goes through _lock.
    /// </summary>
    private readonly List<Snippet> _snippets = new();
    private readonly object _lock = new();
    /// <summary>True while the file exists but could not be read; Save leaves it untouched then.</summary>
    private bool _loadFailed;

    public SnippetStore(string filePath)
    {
        _filePath = filePath;
        Load();
    }

    public int Count { get { lock (_lock) return _snippets.Count; } }

    /// <summary>Returns false when the snippet could not be written to the file.</summary>
    public bool Add(string name, string text)
    {
        lock (_lock)
        {
            // A file that could not be read at start-up (locked, or holding a bad entry) is read
            // again before it is written, so its snippets are not overwritten.
            if (_loadFailed) Load();
            // Removing by name before inserting keeps names unique and moves a re-saved snippet to
            // the front.
            _snippets.RemoveAll(s => s.Name == name);
            _snippets.Insert(0, new Snippet(name, text, DateTime.UtcNow));
            // Save runs inside the lock, so the file write never sees the list being changed
            // mid-serialize.
            return Save();
        }
    }

    public bool Remove(string name)
    {
        lock (_lock)
        {
            var removed = _snippets.RemoveAll(s => s.Name == name) > 0;
            if (removed) Save();
            return removed;
        }
    }

    public Snippet? Get(string name)
    {
        lock (_lock)
            return _snippets.FirstOrDefault(s => s.Name == name);
    }

    public IReadOnlyList<Snippet> GetAll()
    {
        lock (_lock)
            return _snippets.ToList().AsReadOnly();
    }

    private void Load()
    {
        try
        {
            _loadFailed = false;
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            // A missing or empty file leaves the store empty. A file that can't be read or
            // parsed leaves it empty too, but is kept: Save does not overwrite it.
            var list = JsonSerializer.Deserialize<List<Snippet>>(json);
            if (list != null) _snippets.AddRange(list);
        }
        catch (Exception)
        {
            _loadFailed = true;
        }
    }

    private bool Save()
    {
        if (_loadFailed) return false;
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (dir != null) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_snippets, new JsonSerializerOptions { WriteIndented = true });
            // A write failure is reported to the caller; the in-memory list keeps the change.
            File.WriteAllText(_filePath, json);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
