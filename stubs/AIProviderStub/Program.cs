// STAND-IN, not a product: a small local server that answers the four request shapes WinClip's AI
// services send (OpenAI and LM Studio chat completions, Anthropic messages, Ollama chat), plus the
// probes of the local-provider detector. The reply is computed from the text between <user_text>
// tags: that text in upper case. A request whose model is "fail" gets HTTP 500.
//
//   dotnet run --project stubs/AIProviderStub -- http://127.0.0.1:11434/
//
// then point a service at it, e.g. AI:Provider=ollama and AI:Ollama:Endpoint=http://127.0.0.1:11434.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AIProviderStub;

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    private StubServer(string prefix)
    {
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Starts listening on a prefix such as http://127.0.0.1:11434/.</summary>
    public static StubServer Start(string prefix) => new(prefix);

    public static int Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:11434/";
        using var server = Start(prefix);
        Console.WriteLine($"AI provider stand-in listening on {prefix} (Ctrl+C to stop)");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        return 0;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception ex) { Reply(context.Response, 400, new JsonObject { ["error"] = ex.Message }); }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
        if (context.Request.HttpMethod == "GET")
        {
            if (path == "/api/tags") { Reply(context.Response, 200, new JsonObject { ["models"] = new JsonArray() }); return; }
            if (path == "/v1/models") { Reply(context.Response, 200, new JsonObject { ["data"] = new JsonArray() }); return; }
            Reply(context.Response, 404, new JsonObject { ["error"] = "not found" });
            return;
        }

        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var request = JsonNode.Parse(reader.ReadToEnd())!;
        var model = request["model"]?.GetValue<string>() ?? "";
        if (model == "fail")
        {
            Reply(context.Response, 500, new JsonObject { ["error"] = new JsonObject { ["message"] = $"model '{model}' failed" } });
            return;
        }

        var prompt = string.Join("\n", request["messages"]!.AsArray().Select(m => m!["content"]!.GetValue<string>()));
        var match = Regex.Match(prompt, @"<user_text>\s*(.*?)\s*</user_text>", RegexOptions.Singleline);
        var answer = (match.Success ? match.Groups[1].Value : prompt).ToUpperInvariant();

        JsonObject body = path switch
        {
            "/v1/chat/completions" => new JsonObject
            {
                ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = Message(answer) })
            },
            "/v1/messages" => new JsonObject
            {
                ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer })
            },
            "/api/chat" => new JsonObject { ["model"] = model, ["message"] = Message(answer), ["done"] = true },
            _ => throw new InvalidOperationException($"unknown path {path}")
        };
        Reply(context.Response, 200, body);
    }

    private static JsonObject Message(string content) => new() { ["role"] = "assistant", ["content"] = content };

    private static void Reply(HttpListenerResponse response, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
