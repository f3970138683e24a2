using System.Security.Cryptography;
using System.Text;
using WinClip.Services;
using Xunit;

namespace WinClip.Tests;

public class UpdateTests
{
    /// <summary>
    /// A fixed digest used in every feed. It is never the hash of the served installer, which is
    /// what makes the tampered download fail.
    /// </summary>
    private const string Sha = "8f434346648f6b96df89dda901c5176b10a6d83961dd3c1ac88b59b2dc327aa4";

    /// <summary>
    /// The defaults give a valid feed, and each parameter breaks exactly one rule.
    /// </summary>
    private static string Feed(string version, string arch = "x64", string url = "https://example.com/setup.exe", int schema = 1) =>
        $$"""{ "schemaVersion": {{schema}}, "version": "{{version}}", "releaseNotes": "Fixes", "installers": { "{{arch}}": { "url": "{{url}}", "sha256": "{{Sha}}", "size": 10 } } }""";

    [Fact]
    public void Feed_rules_decide_between_update_up_to_date_and_refusals()
    {
        var current = new Version(2, 1, 0);

        // A leading "v" on the version is accepted and dropped.
        var update = UpdateFeed.Evaluate(Feed("v2.2.0"), current, "x64");
        Assert.Equal(UpdateFeedStatus.UpdateAvailable, update.Status);
        Assert.Equal("2.2.0", update.Update!.Version);
        Assert.Equal(10, update.Update.SizeBytes);

        // A four-part version equal in value to the current one counts as up to date, not as
        // newer.
        Assert.Equal(UpdateFeedStatus.UpToDate, UpdateFeed.Evaluate(Feed("2.1.0.0"), current, "x64").Status);
        // An unknown schema is refused even when the version is newer.
        Assert.Equal(UpdateFeedStatus.UnsupportedSchema, UpdateFeed.Evaluate(Feed("3.0.0", schema: 2), current, "x64").Status);
        Assert.Equal(UpdateFeedStatus.NoInstallerForArchitecture, UpdateFeed.Evaluate(Feed("3.0.0", arch: "arm64"), current, "x64").Status);
        // A plain-http installer URL makes the whole feed malformed.
        Assert.Equal(UpdateFeedStatus.Malformed, UpdateFeed.Evaluate(Feed("3.0.0", url: "http://example.com/setup.exe"), current, "x64").Status);
        Assert.Equal(UpdateFeedStatus.Malformed, UpdateFeed.Evaluate("not json", current, "x64").Status);
    }

    [Fact]
    public async Task Check_reads_the_configured_feed()
    {
        using var server = new LoopbackServer(new()
        {
            ["/new.json"] = Encoding.UTF8.GetBytes(Feed("99.0.0", UpdateFeed.CurrentArchitecture)),
            ["/same.json"] = Encoding.UTF8.GetBytes(Feed("0.0.1", UpdateFeed.CurrentArchitecture)),
            ["/bad.json"] = Encoding.UTF8.GetBytes("""{ "schemaVersion": 1 }"""),
        });
        UpdateService Service(string feed) => new(TestEnvironment.Config(("Update:FeedUrl", server.BaseUrl + feed)));

        var update = await Service("new.json").CheckForUpdateAsync();

        Assert.Equal("99.0.0", update?.Version);
        Assert.Null(await Service("same.json").CheckForUpdateAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Service("bad.json").CheckForUpdateAsync());
        // A path the server doesn't list must surface as an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => Service("missing.json").CheckForUpdateAsync());
    }

    [Fact]
    public async Task Download_checks_the_installer_sha256_and_refuses_a_mismatch()
    {
        // 200,000 bytes is large enough to produce more than one progress report.
        var installer = Encoding.UTF8.GetBytes(new string('x', 200_000));
        using var server = new LoopbackServer(new() { ["/setup.exe"] = installer });
        var service = new UpdateService();
        var reports = new List<double>();
        var progress = new SynchronousProgress(reports.Add);
        var good = new UpdateInfo { Version = "9.9.1", DownloadUrl = server.BaseUrl + "setup.exe", Sha256 = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant() };

        var path = await service.DownloadUpdateAsync(good, progress);

        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(1.0, reports[^1]);
        Assert.True(reports.Count > 1);
        File.Delete(path);

        var tampered = new UpdateInfo { Version = "9.9.2", DownloadUrl = good.DownloadUrl, Sha256 = Sha };
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadUpdateAsync(tampered));
        // A hash mismatch must leave no installer file behind.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "WinClip-9.9.2-setup.exe")));
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to a captured context or the thread pool, where they
    /// can arrive late. This reports inline, so the list is complete once the await returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
