using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Xunit;

// Tests change process-wide state (application-data folders, PATH, the Blip pipe), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinClip.Tests;

/// <summary>
/// Points the per-user folders at a temporary root and puts a recording xdg-open first on PATH,
/// so no test touches the real home folder or opens a browser.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "winclip-tests-" + Guid.NewGuid().ToString("N"));
    public static string OpenLog => Path.Combine(Root, "xdg-open.log");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        var bin = Path.Combine(Root, "bin");
        Directory.CreateDirectory(bin);
        var script = Path.Combine(bin, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\necho \"$1\" >> '{OpenLog}'\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The WinClip folder under the (temporary) application-data folder.</summary>
    public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinClip");

    public static IConfiguration Config(params (string Key, string? Value)[] values)
        => new ConfigurationBuilder()
            .AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>(v.Key, v.Value)))
            .Build();

    /// <summary>Waits for the recording xdg-open to receive its next URL and returns it.</summary>
    public static string NextOpened(int before)
    {
        for (var i = 0; i < 100; i++)
        {
            var lines = File.Exists(OpenLog) ? File.ReadAllLines(OpenLog) : Array.Empty<string>();
            if (lines.Length > before) return lines[before];
            Thread.Sleep(50);
        }
        throw new TimeoutException("xdg-open received nothing");
    }

    public static int OpenedCount => File.Exists(OpenLog) ? File.ReadAllLines(OpenLog).Length : 0;

    public static string NewTempDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
