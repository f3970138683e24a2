using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// AI service implementation using OpenAI's chat-completions API
    /// (<c>AI:OpenAI:ApiKey</c>, <c>Model</c>, <c>Endpoint</c>, <c>MaxTokens</c>, <c>Temperature</c>).
    /// </summary>
    public class OpenAIService : AIServiceBase
    {
        /// <summary>
        /// Base address without /v1. The path is appended for each request.
        /// </summary>
        private const string DefaultEndpoint = "https://api.openai.com";
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public OpenAIService(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            // Fixed at 60 seconds, unlike the configurable timeout of OllamaService.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        protected override async Task<string> ExecutePromptAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        {
            try
            {
                // Read on every call, like the other services, so a changed key applies at once.
                var apiKey = _configuration["AI:OpenAI:ApiKey"];
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    throw new InvalidOperationException("OpenAI API key is not configured. Please set AI:OpenAI:ApiKey in appsettings.json");
                }

                var endpoint = (_configuration["AI:OpenAI:Endpoint"] ?? DefaultEndpoint).TrimEnd('/');
                if (endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    endpoint = endpoint[..^3];
                // A missing or unparsable value falls back to 2000. Zero or negative values are
                // sent unchanged.
                if (!int.TryParse(_configuration["AI:OpenAI:MaxTokens"], out var maxTokens))
                    maxTokens = 2000;
                if (!double.TryParse(_configuration["AI:OpenAI:Temperature"], NumberStyles.Float, CultureInfo.InvariantCulture, out var temperature))
                    temperature = 0.7;

                var request = new ChatRequest
                {
                    Model = _configuration["AI:OpenAI:Model"] ?? "gpt-4o-mini",
                    Messages = new[]
                    {
                        new ChatMessage { Role = "system", Content = systemPrompt },
                        new ChatMessage { Role = "user", Content = userPrompt }
                    },
                    MaxTokens = maxTokens,
                    Temperature = temperature
                };

                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}/v1/chat/completions");
                httpRequest.Content = JsonContent.Create(request);
                // Bearer auth is set per request, so the shared client carries no key.
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new InvalidOperationException($"OpenAI API request failed with status {response.StatusCode}: {errorContent}");
                }

                var responseContent = await response.Content.ReadFromJsonAsync<ChatResponse>(cancellationToken);
                if (responseContent?.Choices == null || responseContent.Choices.Length == 0)
                {
                    throw new InvalidOperationException("OpenAI API returned an empty response");
                }

                // Only the first choice is used. Any further choices are ignored.
                var result = responseContent.Choices[0].Message.Content;
                if (string.IsNullOrWhiteSpace(result))
                {
                    throw new InvalidOperationException("AI service returned empty content");
                }

                // Trimmed like the other services, so surrounding newlines do not reach the
                // clipboard.
                return result.Trim();
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when HttpClient.Timeout fires rather than the caller's token. The
                // message states the 60 s limit.
                throw new InvalidOperationException($"OpenAI API request timed out after {_httpClient.Timeout.TotalSeconds:0}s.");
            }
            catch (HttpRequestException httpEx)
            {
                throw new InvalidOperationException("Failed to connect to OpenAI API. Please check your internet connection.", httpEx);
            }
            catch (JsonException jsonEx)
            {
                throw new InvalidOperationException("Failed to parse OpenAI API response", jsonEx);
            }
            catch (Exception ex) when (ex is not InvalidOperationException && ex is not OperationCanceledException)
            {
                // Excluding InvalidOperationException keeps the messages above intact. Letting
                // cancellation through lets the action report "Cancelled".
                throw new InvalidOperationException("An error occurred while communicating with OpenAI API", ex);
            }
        }

        public override void Dispose()
        {
            _httpClient?.Dispose();
        }

        /// <summary>
        /// JsonPropertyName maps MaxTokens to the max_tokens field of the chat-completions body.
        /// </summary>
        private class ChatRequest
        {
            [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
            [JsonPropertyName("messages")] public ChatMessage[] Messages { get; set; } = Array.Empty<ChatMessage>();
            [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }
            [JsonPropertyName("temperature")] public double Temperature { get; set; }
        }

        private class ChatMessage
        {
            [JsonPropertyName("role")] public string Role { get; set; } = string.Empty;
            [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
        }

        private class ChatResponse
        {
            [JsonPropertyName("choices")] public ChatChoice[] Choices { get; set; } = Array.Empty<ChatChoice>();
        }

        private class ChatChoice
        {
            [JsonPropertyName("message")] public ChatMessage Message { get; set; } = new ChatMessage();
        }
    }
}
