using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// AI service implementation using a local Ollama server's chat API
    /// (<c>AI:Ollama:Endpoint</c>, default http://localhost:11434, <c>Model</c>, <c>Temperature</c>,
    /// <c>TimeoutSeconds</c>). No key is needed.
    /// </summary>
    public class OllamaService : AIServiceBase
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public OllamaService(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Local models can be slow to load and answer, as with LM Studio.
            if (!int.TryParse(_configuration["AI:Ollama:TimeoutSeconds"], out var timeoutSeconds) || timeoutSeconds <= 0)
                timeoutSeconds = 180;
            // The timeout is fixed when the client is built, so a change to
            // AI:Ollama:TimeoutSeconds only affects a new service instance.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        protected override async Task<string> ExecutePromptAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        {
            try
            {
                var endpoint = (_configuration["AI:Ollama:Endpoint"] is { Length: > 0 } configured ? configured : "http://localhost:11434").TrimEnd('/');
                // A missing or unparsable value falls back to 0.7. The value is not range-checked.
                if (!double.TryParse(_configuration["AI:Ollama:Temperature"], NumberStyles.Float, CultureInfo.InvariantCulture, out var temperature))
                    temperature = 0.7;

                // Stream stays false and is always serialized, so the server returns one complete
                // reply that a single read can parse.
                var request = new OllamaRequest
                {
                    Model = _configuration["AI:Ollama:Model"] ?? "llama3.2",
                    Messages = new[]
                    {
                        new OllamaMessage { Role = "system", Content = systemPrompt },
                        new OllamaMessage { Role = "user", Content = userPrompt }
                    },
                    Options = new OllamaOptions { Temperature = temperature }
                };

                HttpResponseMessage response;
                // Only the send is wrapped, so the timeout message can name
                // AI:Ollama:TimeoutSeconds. The other services catch timeouts for the whole method
                // instead.
                try
                {
                    response = await _httpClient.PostAsJsonAsync($"{endpoint}/api/chat", request, cancellationToken);
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new InvalidOperationException(
                        $"Ollama request timed out after {_httpClient.Timeout.TotalSeconds:0}s. " +
                        "Try a smaller model, or increase AI:Ollama:TimeoutSeconds in appsettings.json.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new InvalidOperationException($"Ollama API request failed with status {response.StatusCode}: {errorContent}");
                }

                var responseContent = await response.Content.ReadFromJsonAsync<OllamaResponse>(cancellationToken);
                // A missing message or content becomes null and is reported as empty content
                // below.
                var result = responseContent?.Message?.Content;
                if (string.IsNullOrWhiteSpace(result))
                {
                    throw new InvalidOperationException("AI service returned empty content");
                }

                return result.Trim();
            }
            catch (HttpRequestException httpEx)
            {
                // Raised for failed or refused connections, as when nothing listens on the
                // endpoint. The original exception is kept as InnerException.
                throw new InvalidOperationException("Failed to connect to Ollama. Make sure Ollama is running.", httpEx);
            }
            catch (JsonException jsonEx)
            {
                throw new InvalidOperationException("Failed to parse Ollama response", jsonEx);
            }
            catch (Exception ex) when (ex is not InvalidOperationException && ex is not OperationCanceledException)
            {
                throw new InvalidOperationException("An error occurred while communicating with Ollama", ex);
            }
        }

        public override void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// The system and user prompts go as two messages, and temperature sits under options.
        /// </summary>
        private class OllamaRequest
        {
            [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
            [JsonPropertyName("messages")] public OllamaMessage[] Messages { get; set; } = Array.Empty<OllamaMessage>();
            /// <summary>One complete reply instead of a stream of chunks.</summary>
            [JsonPropertyName("stream")] public bool Stream { get; set; }
            [JsonPropertyName("options")] public OllamaOptions Options { get; set; } = new OllamaOptions();
        }

        private class OllamaOptions
        {
            [JsonPropertyName("temperature")] public double Temperature { get; set; }
        }

        private class OllamaMessage
        {
            [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
            [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
        }

        private class OllamaResponse
        {
            [JsonPropertyName("message")] public OllamaMessage? Message { get; set; }
        }
    }
}
