using WinClip.Actions;
using Xunit;

namespace WinClip.Tests;

/// <summary>
/// The web actions as Program.cs creates them; the recording xdg-open stands in for the browser and mail client.
/// </summary>
public class WebActionTests
{
    private static readonly IBrowserService Browser = new BrowserService();

    /// <summary>
    /// Search and translate encode spaces as "+", while the tweet and mail URLs use "%20". Define
    /// trims the text, and the QR data escapes "&amp;".
    /// </summary>
    public static TheoryData<string, string, string> Launches => new()
    {
        { "Web Search", "hello world", "https://duckduckgo.com/?q=hello+world" },
        { "Define", " serendipity ", "https://www.dictionary.com/browse/serendipity" },
        { "Translate", "guten Tag", "https://translate.google.com/?sl=auto&tl=fr&text=guten+Tag&op=translate" },
        { "QR Code", "a&b", "https://api.qrserver.com/v1/create-qr-code/?size=400x400&data=a%26b" },
        { "Share to Twitter/X", "hi there", "https://twitter.com/intent/tweet?text=hi%20there" },
        { "Open URL", "example.com/path", "https://example.com/path" },
        { "Email", "see you", "mailto:?body=see%20you" },
    };

    /// <summary>
    /// Single throws if no action, or more than one, carries the name, so renaming an action breaks
    /// the theory rows.
    /// </summary>
    private static IAction Create(string name)
    {
        var config = TestEnvironment.Config(("WebSearch:DefaultSearchEngine", "DuckDuckGo"), ("Translate:TargetLanguage", "fr"));
        IAction[] actions =
        {
            new WebSearchAction(Browser, config), new DictionaryAction(Browser), new TranslateAction(Browser, config),
            new QrCodeAction(Browser), new ShareToTwitterAction(), new OpenUrlAction(), new EmailAction(),
        };
        return actions.Single(a => a.Name == name);
    }

    [Theory]
    [MemberData(nameof(Launches))]
    public async Task Action_hands_its_url_to_the_shell(string action, string text, string expectedUrl)
    {
        // Counting first means lines from earlier tests are ignored.
        var before = TestEnvironment.OpenedCount;

        var result = await Create(action).ExecuteAsync(text);

        Assert.True(result.Success, result.Message);
        Assert.Equal(expectedUrl, TestEnvironment.NextOpened(before));
    }

    [Fact]
    public async Task Web_search_falls_back_to_google_for_an_unknown_engine()
    {
        var before = TestEnvironment.OpenedCount;
        // Going by the test name, "google" is not a recognised engine value here, yet Google is
        // still what opens.
        var action = new WebSearchAction(Browser, TestEnvironment.Config(("WebSearch:DefaultSearchEngine", "google")));

        var result = await action.ExecuteAsync("a b");

        Assert.Equal("Opened Google search", result.Message);
        Assert.Equal("https://www.google.com/search?q=a+b", TestEnvironment.NextOpened(before));
    }

    [Fact]
    public async Task Open_url_refuses_other_schemes()
    {
        var before = TestEnvironment.OpenedCount;

        var result = await new OpenUrlAction().ExecuteAsync("javascript:alert(1)");

        Assert.False(result.Success);
        Assert.Equal("URL must use http or https protocol", result.Message);
        // Gives any stray launch time to reach the log before the count is compared.
        Thread.Sleep(200);
        Assert.Equal(before, TestEnvironment.OpenedCount);
    }

    [Fact]
    public void Browser_service_refuses_non_http_urls_and_blank_queries()
    {
        Assert.Throws<ArgumentException>(() => Browser.OpenUrl("file:///etc/passwd"));
        // A whitespace-only query throws ArgumentNullException, not the broader ArgumentException.
        Assert.Throws<ArgumentNullException>(() => Browser.BuildSearchUrl(SearchEngineType.Bing, "  "));
        // A literal "+" must be escaped, or it would be read as a space.
        Assert.Equal("https://www.bing.com/search?q=a%2Bb", Browser.BuildSearchUrl(SearchEngineType.Bing, "a+b"));
    }

    [Fact]
    public async Task QR_code_refuses_text_over_2000_characters()
    {
        // One character over the 2000 limit.
        var result = await new QrCodeAction(Browser).ExecuteAsync(new string('x', 2001));

        Assert.False(result.Success);
        Assert.StartsWith("Text too long", result.Message);
    }
}
