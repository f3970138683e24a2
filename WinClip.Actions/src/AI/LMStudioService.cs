using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WinClip.Actions.AI
{
    /// <summary>
    /// AI service implementation using LM Studio (OpenAI-compatible API).
    /// </summary>
    public class LMStudioService : AIServiceBase
    {
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public LMStudioService(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

            // Configurable because reasoning models (Qwen3, DeepSeek-R1, etc.) emit thousands
            // of <think> tokens before answering — 30s isn't enough on larger prompts.
            var timeoutRaw = _configuration["AI:LMStudio:TimeoutSeconds"] ?? "180";
            // Zero, negative or unparsable values fall back to 180 seconds.
            if (!int.TryParse(timeoutRaw, out var timeoutSeconds) || timeoutSeconds <= 0)
                timeoutSeconds = 180;

            // The timeout is fixed when the service is built, so later configuration changes need
            // a new instance.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        /// <summary>
        /// Follows the OpenAI chat-completions request shape.
        /// </summary>
        private class LMStudioRequest
        {
            /// <summary>
            /// The model identifier to use. Set to "default" to use the currently loaded model in LM Studio.
            /// </summary>
            [JsonPropertyName("model")]
            public string Model { get; set; } = string.Empty;

            /// <summary>
            /// Array of messages in the conversation.
            /// </summary>
            [JsonPropertyName("messages")]
            public LMStudioMessage[] Messages { get; set; } = Array.Empty<LMStudioMessage>();

            /// <summary>
            /// Maximum number of tokens to generate.
            /// </summary>
            [JsonPropertyName("max_tokens")]
            public int MaxTokens { get; set; }

            /// <summary>
            /// Sampling temperature (0.0 to 2.0).
            /// </summary>
            [JsonPropertyName("temperature")]
            public double Temperature { get; set; }
        }

        private class LMStudioMessage
        {
            /// <summary>
            /// The role of the message author (e.g., "system", "user", "assistant").
            /// </summary>
            [JsonPropertyName("role")]
            public string Role { get; set; } = string.Empty;

            /// <summary>
            /// The content of the message.
            /// </summary>
            [JsonPropertyName("content")]
            public string Content { get; set; } = string.Empty;
        }

        private class LMStudioResponse
        {
            /// <summary>
            /// The generated completions from the model.
            /// </summary>
            [JsonPropertyName("choices")]
            public LMStudioChoice[] Choices { get; set; } = Array.Empty<LMStudioChoice>();
        }

        private class LMStudioChoice
        {
            /// <summary>
            /// The message content from the assistant.
            /// </summary>
            [JsonPropertyName("message")]
            public LMStudioMessage Message { get; set; } = new LMStudioMessage();
        }

        protected override async Task<string> ExecutePromptAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        {
            try
            {
                var rawEndpoint = _configuration["AI:LMStudio:Endpoint"] ?? "http://localhost:1234";
                // Trailing slashes are removed first so that ".../v1/" also matches the check for
                // "/v1".
                var endpoint = rawEndpoint.TrimEnd('/');
                // Be tolerant: if the user typed the full base path (".../v1"),
                // strip it so we don't end up with "/v1/v1/chat/completions".
                if (endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                    endpoint = endpoint[..^3];
                var apiUrl = $"{endpoint}/v1/chat/completions";
                // Unlike the remote service, the system prompt is sent as the first message
                // instead of a separate field.
                var model = _configuration["AI:LMStudio:Model"] ?? "default";
                var maxTokens = _configuration["AI:LMStudio:MaxTokens"] ?? "2000";
                var temperature = _configuration["AI:LMStudio:Temperature"] ?? "0.7";

                // Same fallbacks as the remote service: 2000 tokens and a temperature of 0.7,
                // parsed with invariant culture.
                if (!int.TryParse(maxTokens, out var maxTokensValue))
                {
                    maxTokensValue = 2000;
                }

                if (!double.TryParse(temperature, NumberStyles.Float, CultureInfo.InvariantCulture, out var temperatureValue))
                {
                    temperatureValue = 0.7;
                }

                var request = new LMStudioRequest
                {
                    Model = model,
                    Messages = new[]
                    {
                        new LMStudioMessage
                        {
                            Role = "system",
                            Content = systemPrompt
                        },
                        new LMStudioMessage
                        {
                            Role = "user",
                            Content = userPrompt
                        }
                    },
                    MaxTokens = maxTokensValue,
                    Temperature = temperatureValue
                };

                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, apiUrl);
                httpRequest.Content = JsonContent.Create(request);

                // LM Studio only enforces auth when the user has enabled it in LMs server settings.
                // Send Authorization only if a key is configured — sending a stray Bearer header
                // against an unauthenticated server is harmless, but the inverse silently fails.
                var apiKey = _configuration["AI:LMStudio:ApiKey"];
                if (!string.IsNullOrWhiteSpace(apiKey))
                    httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);

                HttpResponseMessage response;
                try
                {
                    response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // HttpClient.Timeout fired on the inner per-call timeout, not the outer
                    // CancellationToken. Surface as a readable message — the caller can then
                    // decide whether to retry or report it to the user.
                    throw new InvalidOperationException(
                        $"LM Studio request timed out after {_httpClient.Timeout.TotalSeconds:0}s. " +
                        "Try a faster (non-reasoning) model, or increase AI:LMStudio:TimeoutSeconds in appsettings.json.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync(cancellationToken);
                    throw new InvalidOperationException($"LM Studio API request failed with status {response.StatusCode}: {errorContent}");
                }

                // A body that is not valid JSON becomes a JsonException and is mapped to the
                // parse-failure message below.
                var responseContent = await response.Content.ReadFromJsonAsync<LMStudioResponse>(cancellationToken);

                if (responseContent?.Choices == null || responseContent.Choices.Length == 0)
                {
                    throw new InvalidOperationException("LM Studio returned an empty response");
                }

                // Only the first choice is used. With reasoning models, any think text in the
                // content is returned as-is.
                var result = responseContent.Choices[0].Message.Content;

                if (string.IsNullOrWhiteSpace(result))
                {
                    throw new InvalidOperationException("AI service returned empty content");
                }

                return result.Trim();
            }
            catch (HttpRequestException httpEx)
            {
                throw new InvalidOperationException("Failed to connect to LM Studio. Make sure LM Studio is running and the local server is started.", httpEx);
            }
            catch (JsonException jsonEx)
            {
                throw new InvalidOperationException("Failed to parse LM Studio response", jsonEx);
            }
            catch (Exception ex) when (ex is not InvalidOperationException && ex is not OperationCanceledException)
            {
                throw new InvalidOperationException("An error occurred while communicating with LM Studio", ex);
            }
        }

        public override void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
