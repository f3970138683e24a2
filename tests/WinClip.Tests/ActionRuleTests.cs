using WinClip.Actions;
using WinClip.Actions.AI;
using Xunit;

namespace WinClip.Tests;

/// <summary>
/// The rules every action rests on before it reaches the clipboard: when it is offered, and what
/// an empty selection gives.
/// </summary>
public class ActionRuleTests
{
    /// <summary>
    /// Keyed by IAction.Name, so two actions with one name make ToDictionary throw and fail every
    /// test in the class; each entry must also implement IAction.
    /// </summary>
    private static readonly Dictionary<string, IContextualAction> Contextual = new IContextualAction[]
    {
        new DictionaryAction(new BrowserService()), new OpenUrlAction(), new JsonFormatAction(JsonFormatMode.Prettify),
        new LineSortAction(LineSortMode.SortAscending), new Base64DecodeAction(), new ColorConvertAction(),
        new CsvJsonConvertAction(), new HtmlStripAction(), new MarkdownStripAction(), new MarkdownTableAction(),
        new NumberBaseConvertAction(), new RemoveBlankLinesAction(), new AddLineNumbersAction(),
        new SmartExtractAction(), new TimestampConvertAction(), new UrlDecodeAction(),
    }.ToDictionary(a => ((IAction)a).Name, a => a);

    [Theory]
    [InlineData("Define", "serendipity", true)]
    [InlineData("Define", "one two three four", false)]
    [InlineData("Open URL", "www.example.com", true)]
    [InlineData("Open URL", "example.com/docs", true)]
    [InlineData("Open URL", "not a url", false)]
    [InlineData("JSON Prettify", "  {\"a\":1}", true)]
    [InlineData("JSON Prettify", "42", false)]
    [InlineData("Sort Lines A→Z", "b\na", true)]
    [InlineData("Sort Lines A→Z", "single line", false)]
    [InlineData("Base64 Decode", "SGVsbG8=", true)]
    [InlineData("Base64 Decode", "SGVsbG", false)]
    [InlineData("Color Convert", "#1e90ff", true)]
    [InlineData("Color Convert", "rgb(1, 2, 3)", true)]
    [InlineData("Color Convert", "blue", false)]
    [InlineData("CSV ↔ JSON", "id,name\n1,a", true)]
    [InlineData("CSV ↔ JSON", "[{\"a\":1}]", true)]
    [InlineData("CSV ↔ JSON", "just words", false)]
    [InlineData("Strip HTML", "<p>hi</p>", true)]
    [InlineData("Strip HTML", "a < b > c", false)]
    [InlineData("Number Base Convert", "0xff", true)]
    [InlineData("Number Base Convert", "0b1010", true)]
    [InlineData("Number Base Convert", "ff", false)]
    [InlineData("Remove Blank Lines", "a\n\nb", true)]
    [InlineData("Add Line Numbers", "one line", false)]
    [InlineData("Smart Extract", "mail me at a@b.com", true)]
    [InlineData("Smart Extract", "nothing here", false)]
    [InlineData("Timestamp Convert", "1700000000", true)]
    [InlineData("Timestamp Convert", "hello", false)]
    [InlineData("URL Decode", "a%20b", true)]
    [InlineData("URL Decode", "a b", false)]
    [InlineData("Markdown Table", "a,b\n1,2", true)]
    [InlineData("Markdown Table", "a b\n1 2", false)]
    public void Contextual_action_is_offered_only_for_text_that_suits_it(string action, string text, bool expected)
    {
        // The text pairs pin each rule's edges, such as "0xff" offered but bare "ff" not, and
        // "<p>hi</p>" offered but "a < b > c" not.
        Assert.Equal(expected, Contextual[action].IsRelevantFor(text));
        // Whitespace-only text must never be offered to any contextual action.
        Assert.False(Contextual[action].IsRelevantFor("   "));
    }

    /// <summary>Every action Program.cs registers that runs here, built as it builds them.</summary>
    public static TheoryData<IAction> ActionsThatValidateFirst()
    {
        var browser = new BrowserService();
        var config = TestEnvironment.Config(("AI:OpenAI:ApiKey", "key"));
        var ai = new LMStudioService(config);
        // A fresh temp directory keeps the snippet store from reading or writing any real one.
        var store = Path.Combine(TestEnvironment.NewTempDir(), "s.json");
        return new TheoryData<IAction>
        {
            new WebSearchAction(browser, config), new DictionaryAction(browser), new WordCountAction(), new EmailAction(),
            new TextTransformAction(TextTransformAction.TransformKind.Uppercase), new UrlEncodeAction(), new UrlDecodeAction(),
            new OpenUrlAction(), new Base64EncodeAction(), new Base64DecodeAction(), new JsonFormatAction(JsonFormatMode.Minify),
            new LineSortAction(LineSortMode.Reverse), new SmartExtractAction(), new HashAction(HashAlgorithmKind.SHA256),
            new TimestampConvertAction(), new HtmlStripAction(), new SlugifyAction(), new NumberBaseConvertAction(),
            new ColorConvertAction(), new CsvJsonConvertAction(), new RegexReplaceAction(), new TextStatsAction(),
            new MarkdownStripAction(), new AddLineNumbersAction(), new RemoveBlankLinesAction(), new WrapLinesAction(WrapMode.Wrap),
            new MarkdownTableAction(), new QrCodeAction(browser), new TranslateAction(browser, config),
            new ClipboardHistoryAction(new ClipboardHistory()), new SnippetAction(new SnippetStore(store)), new ShareToTwitterAction(),
            new GrammarCheckAction(ai, config), new ExpandAction(ai, config), new CustomPromptAction(ai, "Improve", config),
        };
    }

    [Theory]
    [MemberData(nameof(ActionsThatValidateFirst))]
    public async Task Empty_selection_fails_without_side_effects(IAction action)
    {
        // The action must fail before anything counted by TestEnvironment.OpenedCount happens.
        var before = TestEnvironment.OpenedCount;

        // Spaces and a newline together still count as an empty selection.
        var result = await action.ExecuteAsync("  \n ");

        Assert.False(result.Success);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
        // An empty selection is reported through Message alone, never as an Error.
        Assert.Null(result.Error);
        Assert.Equal(before, TestEnvironment.OpenedCount);
    }
}
