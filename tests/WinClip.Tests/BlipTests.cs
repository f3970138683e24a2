using System.IO.Pipes;
using System.Text.Json;
using WinClip.Integrations.Blip;
using Xunit;

namespace WinClip.Tests;

public class BlipTests
{
    [Fact]
    public async Task Note_is_sent_as_json_over_the_blip_pipe()
    {
        // The test acts as the receiving end under the pipe name the communicator uses.
        // ReadToEndAsync only returns once the client closes, so the note must go in one
        // connection that is then closed.
        using var server = new NamedPipeServerStream("blip-integration", PipeDirection.In);
        var received = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server);
            return await reader.ReadToEndAsync();
        });
        var communicator = new BlipCommunicator(new BlipDetector());

        var sent = await communicator.SendNoteAsync(new BlipNoteRequest { Text = "buy milk", SourceApp = "notepad" });

        Assert.True(sent);
        // Bounded wait, so a communicator that never connects or never closes fails the test
        // instead of hanging it.
        using var json = JsonDocument.Parse(await received.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("buy milk", json.RootElement.GetProperty("text").GetString());
        Assert.Equal("notepad", json.RootElement.GetProperty("sourceApp").GetString());
    }

    [Fact]
    public async Task Sending_fails_when_nothing_listens_and_blank_text_is_refused()
    {
        var communicator = new BlipCommunicator(new BlipDetector());

        // Nothing listens here, so sending returns false rather than throwing; only blank text
        // throws.
        Assert.False(await communicator.SendNoteAsync(new BlipNoteRequest { Text = "hello" }));
        Assert.False(communicator.IsPipeAvailable());
        await Assert.ThrowsAsync<ArgumentException>(() => communicator.SendNoteAsync(new BlipNoteRequest { Text = " " }));
    }

    [Fact]
    public void Detector_finds_an_installed_blip_executable()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var detector = new BlipDetector();
        // Expects no Blip.exe at the per-user location beforehand. The file is created empty
        // because only its presence is checked, and it is deleted in finally so later runs start
        // the same way.
        Assert.Null(detector.GetBlipExecutablePath());

        var exe = Path.Combine(local, "Programs", "Blip", "Blip.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.WriteAllText(exe, "");
        try
        {
            Assert.True(detector.IsInstalled());
            Assert.Equal(exe, detector.GetBlipExecutablePath());
        }
        finally
        {
            File.Delete(exe);
        }
        Assert.Null(detector.GetBlipExecutablePath());
    }
}
