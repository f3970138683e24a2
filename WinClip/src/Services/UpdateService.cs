using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WinClip.Models;

namespace WinClip.Services;

/// <summary>
/// Checks a feed, downloads the installer and hands its path to ApplyUpdate.
/// </summary>
public interface IUpdateService
{
    /// <summary>The newer version the feed offers, or null when this build is up to date.</summary>
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Progress reports a double, and the cancellation token can stop the download.
    /// </summary>
    Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    void ApplyUpdate(string installerPath);
}

/// <summary>
/// Reads the update feed (<c>Update:FeedUrl</c>, by default <see cref="AppInfo.UpdateUrl"/>),
/// downloads the installer it names and checks it against the feed's SHA-256 before it is run.
/// </summary>
public sealed class UpdateService : IUpdateService, IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly IConfiguration? _configuration;
    private readonly ILogger<UpdateService>? _logger;

    public UpdateService(IConfiguration? configuration = null, ILogger<UpdateService>? logger = null)
    {
        _configuration = configuration;
        _logger = logger;
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"WinClip/{AppInfo.DisplayVersion}");
    }

    private string FeedUrl => _configuration?["Update:FeedUrl"] is { Length: > 0 } url ? url : AppInfo.UpdateUrl;

    /// <summary>
    /// A feed that can't be read or understood throws, so the caller can tell "could not check"
    /// from "up to date".
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var json = await _httpClient.GetStringAsync(FeedUrl, cancellationToken);
        var result = UpdateFeed.Evaluate(json, AppInfo.GetCurrentVersion(), UpdateFeed.CurrentArchitecture);
        _logger?.LogInformation("Update check: {Detail}", result.Detail);
        return result.Status switch
        {
            UpdateFeedStatus.UpdateAvailable => result.Update,
            UpdateFeedStatus.UpToDate or UpdateFeedStatus.NoInstallerForArchitecture => null,
            _ => throw new InvalidOperationException("Update feed refused: " + result.Detail)
        };
    }

    /// <summary>
    /// Downloads to a temporary file, reporting progress as a fraction (0 to 1). A file whose
    /// SHA-256 differs from the feed's is deleted and refused.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Path.GetTempPath(), $"WinClip-{update.Version}-setup.exe");
        using var response = await _httpClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? update.SizeBytes;

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sha.AppendData(buffer, 0, read);
                received += read;
                if (total > 0) progress?.Report(Math.Min(1.0, (double)received / total.Value));
            }
        }

        var actual = Convert.ToHexString(sha.GetHashAndReset());
        if (!string.Equals(actual, update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidOperationException($"Downloaded installer failed its SHA-256 check (expected {update.Sha256}, got {actual}).");
        }
        progress?.Report(1.0);
        return path;
    }

    /// <summary>Starts the installer and ends the app so it can replace the files.</summary>
    public void ApplyUpdate(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        Application.Current?.Shutdown();
    }

    public void Dispose() => _httpClient.Dispose();
}
