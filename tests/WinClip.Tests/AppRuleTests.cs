using WinClip.Actions;
using WinClip.Actions.AI;
using WinClip.Services;
using WinClip.UI;
using Xunit;

namespace WinClip.Tests;

/// <summary>Rules of the app's own helpers that run without WPF.</summary>
public class AppRuleTests
{
    /// <summary>The built-in action names, built as Program.cs registers them.</summary>
    private static HashSet<string> BuiltInNames()
    {
        // Real services are built only so each action can be constructed; only the Name of each is
        // kept.
        var browser = new BrowserService();
        var config = TestEnvironment.Config();
        var ai = new OllamaService(config);
        var actions = new List<IAction>
        {
            new CopyAction(), new WebSearchAction(browser, config), new DictionaryAction(browser), new WordCountAction(), new EmailAction(),
            new UrlEncodeAction(), new UrlDecodeAction(), new OpenUrlAction(), new Base64EncodeAction(), new Base64DecodeAction(),
            new JsonFormatAction(JsonFormatMode.Prettify), new JsonFormatAction(JsonFormatMode.Minify), new SmartExtractAction(),
            new HashAction(HashAlgorithmKind.SHA256), new TimestampConvertAction(), new HtmlStripAction(), new SlugifyAction(),
            new NumberBaseConvertAction(), new ColorConvertAction(), new CsvJsonConvertAction(), new RegexReplaceAction(),
            new TextStatsAction(), new MarkdownStripAction(), new AddLineNumbersAction(), new RemoveBlankLinesAction(),
            new WrapLinesAction(WrapMode.Unwrap), new WrapLinesAction(WrapMode.Wrap), new MarkdownTableAction(),
            new QrCodeAction(browser), new TranslateAction(browser, config), new ClipboardHistoryAction(new ClipboardHistory()),
            new SnippetAction(new SnippetStore(Path.Combine(TestEnvironment.NewTempDir(), "s.json"))), new ShareToTwitterAction(),
            new GrammarCheckAction(ai, config), new SummarizeAction(ai, config), new RephraseAction(ai, config), new ExpandAction(ai, config),
        };
        // One action per TransformKind value, so a new kind joins the set the presets are checked
        // against without editing this list.
        actions.AddRange(Enum.GetValues<TextTransformAction.TransformKind>().Select(k => new TextTransformAction(k)));
        return actions.Select(a => a.Name).ToHashSet();
    }

    [Fact]
    public void Profile_presets_name_registered_actions_and_all_is_their_union()
    {
        var registered = BuiltInNames();
        var named = new[] { ActionProfile.Essentials, ActionProfile.Developer, ActionProfile.Writer }
            .Select(ActionProfilePresets.GetPresetActions).ToList();

        Assert.All(named.SelectMany(p => p), name => Assert.Contains(name, registered));
        Assert.All(named, preset => Assert.Contains("Copy", preset));
        // The All preset must equal the union of the three named presets, compared as sorted
        // distinct names so order and repeats within a preset don't matter.
        Assert.Equal(named.SelectMany(p => p).Distinct().OrderBy(n => n), ActionProfilePresets.GetPresetActions(ActionProfile.All).OrderBy(n => n));
        Assert.Empty(ActionProfilePresets.GetPresetActions(ActionProfile.Custom));
        // One known name must be present, so the membership check above can't pass against a short
        // or empty set.
        Assert.Contains("kebab-case", registered);
    }

    [Theory]
    [InlineData("ms-settings:privacy")]
    [InlineData("")]
    [InlineData("/relative/path")]
    public void Safe_url_launcher_refuses_what_is_not_an_absolute_http_url(string url)
    {
        var before = TestEnvironment.OpenedCount;

        Assert.False(SafeUrlLauncher.TryOpenHttpUrl(url));
        // The pause lets a launch that was started without waiting register before the count is
        // compared.
        Thread.Sleep(100);
        Assert.Equal(before, TestEnvironment.OpenedCount);
    }

    [Fact]
    public void Safe_url_launcher_opens_an_https_link()
    {
        var before = TestEnvironment.OpenedCount;

        Assert.True(SafeUrlLauncher.TryOpenHttpUrl("https://example.com/a b"));
        // The space reaches the launcher percent-encoded, so the opened URL is the normalised
        // absolute form rather than the raw string.
        Assert.Equal("https://example.com/a%20b", TestEnvironment.NextOpened(before));
    }

    [Fact]
    public void Named_popup_themes_get_their_own_palette()
    {
        Assert.Same(PopupTheme.Nord, PopupTheme.GetColors(PopupThemeKind.Nord));
        // Dark has no palette of its own name and maps to Midnight; Same checks the shared
        // instance is returned, not an equal copy.
        Assert.Same(PopupTheme.Midnight, PopupTheme.GetColors(PopupThemeKind.Dark));
    }

    /// <summary>
    /// Modifiers form a bit set. From these cases Alt = 1, Ctrl = 2, Shift = 4 and Win = 8, so
    /// Win+Alt is 8|1 = 0x9 and Ctrl+Shift is 0x6. Names are read case-insensitively, and spaces
    /// around '+' are ignored.
    /// </summary>
    [Theory]
    [InlineData("Win+Alt+V", 0x9u, (uint)'V')]
    [InlineData("ctrl + shift + space", 0x6u, 0x20u)]
    [InlineData("Alt+F12", 0x1u, 0x7Bu)]
    [InlineData("Ctrl+1", 0x2u, (uint)'1')]
    public void Hotkey_strings_are_read_into_modifiers_and_key(string hotkey, uint modifiers, uint key)
    {
        Assert.True(GlobalHotkeyService.TryParse(hotkey, out var mods, out var vk));
        Assert.Equal(modifiers, mods);
        Assert.Equal(key, vk);
    }

    /// <summary>
    /// Refused in turn: no modifier, no key, two keys, a key name outside the known set, and an
    /// unknown modifier.
    /// </summary>
    [Theory]
    [InlineData("V")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Ctrl+F25")]
    [InlineData("Hyper+V")]
    public void Hotkey_strings_without_one_key_and_a_modifier_are_refused(string hotkey)
    {
        Assert.False(GlobalHotkeyService.TryParse(hotkey, out _, out _));
    }
}
