/*
 * Posts one "action_invoked" event to Plausible's event API for each tracked action, but only when
 * settings were supplied and usage telemetry is enabled in them. TrackActionInvoked checks the
 * settings and the action name, picks the domain, then starts SendAsync without awaiting it, so
 * the caller returns before any network work. SendAsync builds a PlausibleEvent, posts it as JSON
 * through the single shared HttpClient, and only logs non-success statuses or exceptions at debug
 * level. Dispose releases that client.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace WinClip.Services;

/// <summary>
/// Fire-and-forget usage telemetry client.
///
/// Sends only an action name and version to Plausible over HTTPS. Host
/// identity, file paths, and clipboard content are never included.
///
/// Errors are swallowed silently — firing telemetry must never block the
/// user's action.
/// </summary>
public sealed class TelemetryClient : IDisposable
{
    private const string DefaultDomain = "winclip.cyvanex.tech";
    private const string PlausibleEndpoint = "https://plausible.io/api/event";

    private readonly HttpClient _httpClient;
    private readonly SettingsManager? _settings;
    private readonly ILogger<TelemetryClient>? _logger;

    public TelemetryClient(
        SettingsManager? settings = null,
        ILogger<TelemetryClient>? logger = null)
    {
        _settings = settings;
        _logger = logger;
        // The five-second timeout bounds each background send; a timeout surfaces as an exception
        // that the catch in SendAsync logs.
        _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"WinClip/{AppInfo.DisplayVersion} (Windows)");
    }

    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// Fire-and-forget action telemetry. Returns immediately; the actual
    /// POST runs on a background task. No-op if no settings are supplied or
    /// settings.EnableUsageTelemetry is false.
    /// </summary>
    public void TrackActionInvoked(string actionName)
    {
        // With no settings passed to the constructor, tracking stays off for the whole life of the
        // instance.
        if (_settings is null || !_settings.EnableUsageTelemetry)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return;
        }

        // A null, empty or whitespace TelemetryDomain falls back to DefaultDomain.
        var domain = !string.IsNullOrWhiteSpace(_settings.TelemetryDomain)
            ? _settings.TelemetryDomain
            : DefaultDomain;
        var version = AppInfo.DisplayVersion;

        // The returned task is discarded unobserved; SendAsync catches every exception itself, so
        // no fault escapes to the caller.
        _ = SendAsync(domain, actionName, version);
    }

    private async Task SendAsync(string domain, string actionName, string version)
    {
        try
        {
            // The action name is escaped only in the URL path, so "copy path" becomes
            // "copy%20path" there but stays unescaped in the props.
            var payload = new PlausibleEvent
            {
                Name = "action_invoked",
                Url = "app://winclip/action/" + Uri.EscapeDataString(actionName),
                Domain = domain,
                Props = new Dictionary<string, string>
                {
                    ["action"] = actionName,
                    ["version"] = version,
                }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, PlausibleEndpoint)
            {
                Content = JsonContent.Create(payload)
            };
            request.Headers.Add("X-Forwarded-For", "127.0.0.1");

            // HttpClient.SendAsync does not throw on a non-success status code, so such responses
            // are logged here rather than in the catch.
            using var response = await _httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogDebug(
                    "Plausible event POST returned {Status} for action {Action}",
                    response.StatusCode,
                    actionName);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(
                ex,
                "Telemetry post failed for action {Action} (suppressed)",
                actionName);
        }
    }

    /// <summary>
    /// JsonPropertyName pins the lowercase field names of the event body regardless of serializer
    /// naming options.
    /// </summary>
    private sealed class PlausibleEvent
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        [JsonPropertyName("domain")]
        public string Domain { get; set; } = string.Empty;

        [JsonPropertyName("props")]
        public Dictionary<string, string> Props { get; set; } = new();
    }
}
