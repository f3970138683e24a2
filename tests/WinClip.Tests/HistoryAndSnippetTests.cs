using WinClip.Actions;
using Xunit;

namespace WinClip.Tests;

public class HistoryAndSnippetTests
{
    [Fact]
    public async Task Clipboard_history_action_saves_the_selection_to_the_history_file()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "clipboard-history.json");
        // 100 is the capacity. A second instance on the same path shows the entry reached disk,
        // not only memory.
        var action = new ClipboardHistoryAction(new ClipboardHistory(100, path));

        var result = await action.ExecuteAsync("first note");

        Assert.Equal("Saved to history (1 items)", result.Message);
        Assert.Equal("first note", new ClipboardHistory(100, path).GetAt(0)?.Text);
    }

    [Fact]
    public void History_moves_a_duplicate_to_the_front_caps_its_size_and_reloads_the_newest()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "h.json");
        var history = new ClipboardHistory(3, path);
        // With capacity 3, re-adding "a" moves it to the front instead of duplicating it. "d" then
        // pushes out the oldest, "b", leaving d, a, c.
        foreach (var text in new[] { "a", "b", "c", "a", "d" }) history.Add(text);

        Assert.Equal(new[] { "d", "a", "c" }, history.GetAll().Select(e => e.Text));
        // Loading with a smaller cap keeps the newest entries, here the first two.
        Assert.Equal(new[] { "d", "a" }, new ClipboardHistory(2, path).GetAll().Select(e => e.Text));
        history.Clear();
        Assert.Equal(0, new ClipboardHistory(3, path).Count);
    }

    [Fact]
    public void History_starts_empty_from_a_corrupt_file()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "h.json");
        File.WriteAllText(path, "{ broken");

        // An unreadable file gives an empty history instead of an exception.
        Assert.Equal(0, new ClipboardHistory(5, path).Count);
    }

    [Fact]
    public async Task Save_snippet_action_stores_the_text_under_a_short_name()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "snippets.json");
        var action = new SnippetAction(new SnippetStore(path));
        var longText = "The quick brown fox jumps over the lazy dog";

        var result = await action.ExecuteAsync(longText);

        Assert.Equal("Snippet saved (1 total)", result.Message);
        var saved = Assert.Single(new SnippetStore(path).GetAll());
        // The name is the first 27 characters plus "...", 30 in all.
        Assert.Equal("The quick brown fox jumps o...", saved.Name);
        Assert.Equal(longText, saved.Text);
    }

    [Fact]
    public async Task Save_snippet_keeps_a_snippets_file_that_could_not_be_read_until_it_can()
    {
        var path = Path.Combine(TestEnvironment.NewTempDir(), "snippets.json");
        var good = "[{\"Name\":\"old\",\"Text\":\"kept\",\"CreatedAt\":\"2026-01-01T00:00:00Z\"}]";
        // The last entry has a numeric Name, so the file can't be read; the store must not
        // overwrite it.
        File.WriteAllText(path, good[..^1] + ",{\"Name\":5}]");
        var store = new SnippetStore(path);

        var result = await new SnippetAction(store).ExecuteAsync("new text");

        Assert.False(result.Success);
        // The unreadable tail is still on disk after the failed save.
        Assert.EndsWith("{\"Name\":5}]", File.ReadAllText(path));
        File.WriteAllText(path, good);
        // Once the file reads again, the snippet whose save failed earlier was held and is written
        // along with the new one. Newest comes first, with the file's own entry last.
        Assert.True(store.Add("newer", "x"));
        Assert.Equal(new[] { "newer", "new text", "old" }, new SnippetStore(path).GetAll().Select(s => s.Name));
    }

    [Fact]
    public void Snippet_store_replaces_a_name_moves_it_to_the_front_and_removes()
    {
        // The sub folder doesn't exist yet, so saving must create it.
        var path = Path.Combine(TestEnvironment.NewTempDir(), "sub", "snippets.json");
        var store = new SnippetStore(path);
        store.Add("greeting", "hello");
        store.Add("sign-off", "bye");
        // Adding an existing name replaces its text and moves it to the front.
        store.Add("greeting", "hi");

        var reloaded = new SnippetStore(path);
        Assert.Equal(new[] { "greeting", "sign-off" }, reloaded.GetAll().Select(s => s.Name));
        Assert.Equal("hi", reloaded.Get("greeting")?.Text);
        Assert.True(reloaded.Remove("sign-off"));
        // A second remove of the same name returns false.
        Assert.False(reloaded.Remove("sign-off"));
        Assert.Single(new SnippetStore(path).GetAll());
    }
}
