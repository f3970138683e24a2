/*
 * Sends one prompt to the Claude messages endpoint and returns the reply text, plugging into the
 * shared prompt methods of AIServiceBase through ExecutePromptAsync. Every call rereads the key,
 * model, token limit, temperature and optional endpoint from configuration, so a settings change
 * applies without building a new service. Each failure is rethrown as InvalidOperationException
 * with a short readable message, which AIActionBase shows to the user cut to 140 characters. Only
 * a cancellation requested through the caller's token passes through as
 * OperationCanceledException. The single HttpClient belongs to the instance and is released in
 * Dispose.
 */
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// AI service implementation using Anthropic's Claude API.
    /// </summary>
    public class ClaudeService : AIServiceBase
    {
        /// <summary>
        /// Created once per service and reused for every request; its 30 second Timeout covers the
        /// whole send, and Dispose releases it.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;
        private const string ClaudeApiUrl = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// Sent as the anthropic-version header on every request.
        /// </summary>
        private const string AnthropicVersion = "2023-06-01";

        public ClaudeService(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        protected override async Task<string> ExecutePromptAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        {
            try
            {
                // Read on each call rather than in the constructor, so a key entered in settings
                // after startup is picked up; a blank key fails here before any network traffic.
                var apiKey = _configuration["AI:Claude:ApiKey"];
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    throw new InvalidOperationException("Claude API key is not configured. Please set AI:Claude:ApiKey in appsettings.json");
                }

                // Missing settings fall back to defaults, and a present but unparsable value also
                // falls back below, e.g. MaxTokens "abc" becomes 2000.
                var model = _configuration["AI:Claude:Model"] ?? "claude-sonnet-4-6";
                var maxTokens = _configuration["AI:Claude:MaxTokens"] ?? "2000";
                var temperature = _configuration["AI:Claude:Temperature"] ?? "0.7";

                if (!int.TryParse(maxTokens, out var maxTokensValue))
                {
                    maxTokensValue = 2000;
                }

                // Invariant culture makes "0.7" parse as 0.7 even where the system decimal
                // separator is a comma.
                if (!double.TryParse(temperature, NumberStyles.Float, CultureInfo.InvariantCulture, out var temperatureValue))
                {
                    temperatureValue = 0.7;
                }

                // The system prompt travels in its own top-level field rather than as a message,
                // so Messages holds just the single user turn.
                var request = new ClaudeRequest
                {
                    Model = model,
                    System = systemPrompt,
                    Messages = new[]
                    {
                        new ClaudeMessage
                        {
                            Role = "user",
                            Content = userPrompt
                        }
                    },
                    MaxTokens = maxTokensValue,
                    Temperature = temperatureValue
                };

                // AI:Claude:Endpoint replaces the full messages URL, e.g. to reach a proxy.
                var apiUrl = _configuration["AI:Claude:Endpoint"] is { Length: > 0 } endpoint ? endpoint : ClaudeApiUrl;
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                httpRequest.Content = JsonContent.Create(request);
                // Authentication uses the x-api-key header rather than an Authorization bearer
                // header.
                httpRequest.Headers.Add("x-api-key", apiKey);
                httpRequest.Headers.Add("anthropic-version", AnthropicVersion);

                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

                // The error body is read as text and put into the message, so the status and the
                // provider's explanation reach the user, cut to 140 characters by AIActionBase.
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new InvalidOperationException($"Claude API request failed with status {response.StatusCode}: {errorContent}");
                }

                var responseContent = await response.Content.ReadFromJsonAsync<ClaudeResponse>(cancellationToken);

                // Only the first content block is used, and a reply with none is treated as a
                // failure instead of returning an empty string.
                if (responseContent?.Content == null || responseContent.Content.Length == 0)
                {
                    throw new InvalidOperationException("Claude API returned an empty response");
                }

                var result = responseContent.Content[0].Text;

                if (string.IsNullOrWhiteSpace(result))
                {
                    throw new InvalidOperationException("AI service returned empty content");
                }

                // Trimmed so leading or trailing whitespace and newlines from the model do not
                // land on the clipboard.
                return result.Trim();
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // HttpClient.Timeout fired, not the caller's token: report a timeout, not "Cancelled".
                throw new InvalidOperationException($"Claude API request timed out after {_httpClient.Timeout.TotalSeconds:0}s.");
            }
            catch (HttpRequestException httpEx)
            {
                // Network-level failures such as refused connections or name lookup errors arrive
                // as HttpRequestException; the original is kept as InnerException.
                throw new InvalidOperationException("Failed to connect to Claude API. Please check your internet connection.", httpEx);
            }
            catch (JsonException jsonEx)
            {
                // Raised when a success body is not valid JSON for ClaudeResponse.
                throw new InvalidOperationException("Failed to parse Claude API response", jsonEx);
            }
            catch (Exception ex) when (ex is not InvalidOperationException && ex is not OperationCanceledException)
            {
                // The filter lets the InvalidOperationException thrown above, including status and
                // empty-reply errors, and caller cancellation pass through unchanged instead of
                // being wrapped a second time.
                throw new InvalidOperationException("An error occurred while communicating with Claude API", ex);
            }
        }

        public override void Dispose()
        {
            _httpClient?.Dispose();
        }

        #region Request/Response Models

        /// <summary>
        /// Serialized by JsonContent.Create, with the JsonPropertyName attributes giving the wire
        /// names such as max_tokens.
        /// </summary>
        private class ClaudeRequest
        {
            /// <summary>
            /// The model identifier (e.g., "claude-sonnet-4-6").
            /// </summary>
            [JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;

            /// <summary>
            /// System prompt for the conversation.
            /// </summary>
            [JsonPropertyName("system")]
            public string System { get; set; } = string.Empty;

            /// <summary>
            /// Array of messages in the conversation.
            /// </summary>
            [JsonPropertyName("messages")]
            public ClaudeMessage[] Messages { get; set; } = Array.Empty<ClaudeMessage>();

            /// <summary>
            /// Maximum number of tokens to generate.
            /// </summary>
            [JsonPropertyName("max_tokens")]
            public int MaxTokens { get; set; }

            /// <summary>
            /// Sampling temperature (0.0 to 1.0).
            /// </summary>
            [JsonPropertyName("temperature")]
            public double Temperature { get; set; }
        }

        private class ClaudeMessage
        {
            /// <summary>
            /// The role of the message author (e.g., "user", "assistant").
            /// </summary>
            [JsonPropertyName("role")]
            public string Role { get; set; } = string.Empty;

            /// <summary>
            /// The content of the message.
            /// </summary>
            [JsonPropertyName("content")]
            public string Content { get; set; } = string.Empty;
        }

        /// <summary>
        /// Only the content array is mapped; other fields in the reply are ignored during
        /// deserialization.
        /// </summary>
        private class ClaudeResponse
        {
            /// <summary>
            /// The generated content blocks.
            /// </summary>
            [JsonPropertyName("content")]
            public ClaudeContent[] Content { get; set; } = Array.Empty<ClaudeContent>();
        }

        private class ClaudeContent
        {
            /// <summary>
            /// The text content.
            /// </summary>
            [JsonPropertyName("text")]
            public string Text { get; set; } = string.Empty;
        }

        #endregion
    }
}
