using Microsoft.Extensions.Logging;

namespace WinClip.Services;

/// <summary>
/// Detects whether a local AI model server (Ollama or LM Studio) is currently
/// listening on the well-known default ports. Used to auto-select the AI
/// provider on first launch so the user doesn't have to navigate Settings
/// just to discover that a local server is already running.
/// </summary>
public sealed class LocalAIProviderDetector
{
    /// <summary>Short probe. 800 ms is long enough for a localhost
    /// loopback request to complete — a real listener returns well under 50 ms
    /// and a closed port returns "connection refused" immediately, so the
    /// upper bound only matters when something is bound but hung.
    /// Kept under 1 s so first-launch UX never feels like dead time.</summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(800);

    private readonly ILogger<LocalAIProviderDetector>? _logger;

    public LocalAIProviderDetector(ILogger<LocalAIProviderDetector>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Result of detection. <see cref="Provider.None"/> means neither
    /// local server responded.
    /// </summary>
    public enum Provider
    {
        None,
        Ollama,
        LMStudio
    }

    /// <summary>
    /// Probes Ollama (11434) and LM Studio (1234) in priority order. If both
    /// are running, Ollama wins. Each probe is independent and short
    /// (800 ms), so total worst-case is ~1.6 s.
    /// </summary>
    public async Task<Provider> DetectAsync(CancellationToken cancellationToken = default)
    {
        // Ollama is probed first, so if both servers answer, Ollama is the one chosen.
        if (await ProbeAsync("http://localhost:11434/api/tags", cancellationToken))
        {
            _logger?.LogInformation("Detected local AI provider: Ollama");
            return Provider.Ollama;
        }

        if (await ProbeAsync("http://localhost:1234/v1/models", cancellationToken))
        {
            _logger?.LogInformation("Detected local AI provider: LM Studio");
            return Provider.LMStudio;
        }

        return Provider.None;
    }

    private async Task<bool> ProbeAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            // Each probe uses its own client so that the 800 ms timeout applies per request. The
            // client is disposed when the probe finishes.
            using var http = new HttpClient { Timeout = ProbeTimeout };
            using var response = await http.GetAsync(url, cancellationToken);
            // Any non-success status, for example a different service on the port that answers
            // 404, counts as no provider.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Connection refused / timeout / DNS failure all look the same
            // to us: nothing's listening. Suppress and try the next target.
            _logger?.LogDebug(ex, "Probe failed for {Url}", url);
            return false;
        }
    }
}
