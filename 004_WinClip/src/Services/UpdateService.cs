using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.Logging;
using WinClip.Models;

namespace WinClip.Services;

/// <summary>
/// Checks a feed, downloads the installer and hands its path to ApplyUpdate.
/// </summary>
public interface IUpdateService
{
    Task<UpdateInfo> CheckForUpdateAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Progress reports a double, and the cancellation token can stop the download.
    /// </summary>
    Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    void ApplyUpdate(string installerPath);
}

/// <summary>The outcome of one update-feed check.</summary>
internal enum UpdateFeedStatus
{
    UpdateAvailable,
    UpToDate,
    Malformed,
    UnsupportedSchema,
    NoInstallerForArchitecture
}
