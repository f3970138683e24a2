using AIProviderStub;
using Microsoft.Extensions.Configuration;
using WinClip.Actions.AI;
using WinClip.Services;
using Xunit;

namespace WinClip.Tests;

/// <summary>Each AI service against the local stand-in server, pointed at it through its endpoint setting.</summary>
public class AIServiceTests
{
    private static AIServiceBase Create(string provider, string baseUrl, string model)
    {
        // Endpoint shapes differ per provider: OpenAI and Ollama take the base URL, LM Studio the
        // base plus "v1/", Claude the full messages URL.
        IConfiguration config = provider switch
        {
            "openai" => TestEnvironment.Config(("AI:OpenAI:ApiKey", "sk-test"), ("AI:OpenAI:Endpoint", baseUrl), ("AI:OpenAI:Model", model)),
            "lmstudio" => TestEnvironment.Config(("AI:LMStudio:Endpoint", baseUrl + "v1/"), ("AI:LMStudio:Model", model)),
            "claude" => TestEnvironment.Config(("AI:Claude:ApiKey", "key"), ("AI:Claude:Endpoint", baseUrl + "v1/messages"), ("AI:Claude:Model", model)),
            _ => TestEnvironment.Config(("AI:Ollama:Endpoint", baseUrl), ("AI:Ollama:Model", model)),
        };
        return provider switch
        {
            "openai" => new OpenAIService(config),
            "lmstudio" => new LMStudioService(config),
            "claude" => new ClaudeService(config),
            _ => new OllamaService(config),
        };
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("lmstudio")]
    [InlineData("claude")]
    [InlineData("ollama")]
    public async Task Service_returns_the_reply_and_turns_an_error_status_into_its_error(string provider)
    {
        var baseUrl = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";
        using var stub = StubServer.Start(baseUrl);

        using var service = Create(provider, baseUrl, "small");
        // The stub upper-cases only the text between user_text tags, or the whole prompt without
        // them, so an exact match means the input went between those tags.
        Assert.Equal("HELLO WORLD", await service.SummarizeAsync("hello world"));
        Assert.Equal("FIX THIS", await service.ExecuteCustomPromptAsync("fix this", "Rewrite"));

        // Model "fail" makes the stub answer 500; the service's exception must name the status,
        // InternalServerError.
        using var failing = Create(provider, baseUrl, "fail");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => failing.RephraseAsync("text"));
        Assert.Contains("InternalServerError", error.Message);
    }

    [Fact]
    public async Task Unreachable_provider_and_missing_key_give_readable_errors()
    {
        // A free port with no server started on it, so the connection is refused.
        var closed = $"http://127.0.0.1:{LoopbackServer.FreePort()}/";

        var unreachable = await Assert.ThrowsAsync<InvalidOperationException>(() => Create("ollama", closed, "m").ExpandAsync("x"));
        Assert.StartsWith("Failed to connect to Ollama", unreachable.Message);
        var noKey = await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAIService(TestEnvironment.Config()).SummarizeAsync("x"));
        Assert.Contains("AI:OpenAI:ApiKey", noKey.Message);
    }

    [Fact]
    public async Task AI_action_without_an_AI_provider_asks_to_set_one_up()
    {
        var config = TestEnvironment.Config(("AI:Provider", ""));
        var action = new SummarizeAction(new OpenAIService(config), config);

        var result = await action.ExecuteAsync("long text");

        Assert.False(result.Success);
        Assert.Equal("Set up AI in Settings → AI Features", result.Message);
    }

    [Fact]
    public async Task Local_provider_detector_finds_the_server_on_its_default_port()
    {
        var detector = new LocalAIProviderDetector();
        // Nothing may listen on 1234 or 11434 on the test machine, or this first check fails.
        Assert.Equal(LocalAIProviderDetector.Provider.None, await detector.DetectAsync());

        // The stub answers both probes on any port, so the provider reported here is decided by
        // the port alone.
        using (StubServer.Start("http://localhost:1234/"))
            Assert.Equal(LocalAIProviderDetector.Provider.LMStudio, await detector.DetectAsync());
        using (StubServer.Start("http://localhost:11434/"))
            Assert.Equal(LocalAIProviderDetector.Provider.Ollama, await detector.DetectAsync());
    }
}
