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

    public SnippetStore(string filePath)
    {
        _filePath = filePath;
        Load();
    }

    public int Count { get { lock (_lock) return _snippets.Count; } }

    public void Add(string name, string text)
    {
        lock (_lock)
        {
            // Removing by name before inserting keeps names unique and moves a re-saved snippet to
            // the front.
            _snippets.RemoveAll(s => s.Name == name);
            _snippets.Insert(0, new Snippet(name, text, DateTime.UtcNow));
            // Save runs inside the lock, so the file write never sees the list being changed
            // mid-serialize.
            Save();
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
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            // A missing, empty or corrupt file leaves the store empty. The next Save then
            // overwrites that file.
            var list = JsonSerializer.Deserialize<List<Snippet>>(json);
            if (list != null) _snippets.AddRange(list);
        }
        catch (Exception)
        {
            // Start fresh on error
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (dir != null) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_snippets, new JsonSerializerOptions { WriteIndented = true });
            // Write failures are swallowed, so the in-memory list can differ from the file without
            // any signal to the caller.
            File.WriteAllText(_filePath, json);
        }
        catch (Exception)
        {
            // Silently fail
        }
    }
}
