using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace WinClip.Integrations.Blip;

/// <summary>
/// Service for communicating with Blip via Named Pipes IPC.
/// Handles sending notes to Blip and launching Blip if necessary.
/// </summary>
public class BlipCommunicator : IBlipCommunicator
{
    private const string PipeName = "blip-integration";
    /// <summary>
    /// The connect timeout and the send timeout are separate budgets, so a single send can block
    /// for up to about four seconds in total.
    /// </summary>
    private const int ConnectionTimeoutMs = 2000; // Fast timeout to prevent hangs
    private const int SendTimeoutMs = 2000; // Fast send timeout
    /// <summary>
    /// With a 300 ms delay followed by a connect of up to 300 ms, the 3000 ms window allows roughly
    /// five to ten probes, and the final probe can run slightly past 3000 ms.
    /// </summary>
    private const int LaunchWaitMs = 3000; // Shorter launch wait
    private const int PipeCheckIntervalMs = 300; // Frequent checks

    private readonly IBlipDetector _detector;

    /// <summary>
    /// Initializes a new instance of the <see cref="BlipCommunicator"/> class.
    /// </summary>
    /// <param name="detector">The Blip detector service.</param>
    public BlipCommunicator(IBlipDetector detector)
    {
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
    }

    /// <summary>
    /// Sends a note request to Blip via Named Pipes.
    /// </summary>
    /// <param name="request">The note request to send.</param>
    /// <returns>True if the note was sent successfully; otherwise, false.</returns>
    /// <exception cref="ArgumentNullException">Thrown when request is null.</exception>
    public async Task<bool> SendNoteAsync(BlipNoteRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Blank text is rejected with an exception instead of a false return, because false means
        // that the caller should retry or launch Blip.
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            throw new ArgumentException("Note text cannot be empty.", nameof(request));
        }

        try
        {
            // The pipe is write-only and no reply is read, so true only means the bytes were
            // flushed to the pipe and not that Blip accepted the note.
            using var pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            await pipeClient.ConnectAsync(ConnectionTimeoutMs);

            // Serialize note request to JSON
            var json = JsonSerializer.Serialize(request, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            });

            // Encode JSON to UTF8 bytes for transmission
            var jsonBytes = Encoding.UTF8.GetBytes(json);

            // Write JSON to pipe with timeout to prevent hang (Blip not responding)
            using var cts = new CancellationTokenSource(SendTimeoutMs);
            await pipeClient.WriteAsync(jsonBytes, cts.Token);
            await pipeClient.FlushAsync(cts.Token);

            return true;
        }
        catch (TimeoutException)
        {
            // Connection or write timed out — treat as temporarily busy
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            // Every other failure also becomes false, so only the two argument checks above ever
            // reach the caller as exceptions.
            return false;
        }
    }

    /// <summary>
    /// Checks if the Blip IPC pipe is available.
    /// </summary>
    /// <returns>True if Blip is listening on the pipe; otherwise, false.</returns>
    public bool IsPipeAvailable()
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(
                ".",
                PipeName,
                PipeDirection.Out);

            // Connecting here takes a real pipe connection, which the server may see as an empty
            // client.
            pipeClient.Connect(500); // Short timeout for availability check
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launches Blip if it's not running.
    /// Waits for Blip to initialize and create the IPC pipe.
    /// </summary>
    /// <returns>True if Blip was launched successfully; otherwise, false.</returns>
    public async Task<bool> LaunchBlipAsync()
    {
        try
        {
            // Check if Blip is already running
            if (!_detector.IsBlipRunning())
            {
                // Launch Blip
                var blipExePath = _detector.GetBlipExecutablePath();
                if (string.IsNullOrEmpty(blipExePath))
                {
                    return false;
                }

                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = blipExePath,
                    UseShellExecute = true,
                    CreateNoWindow = false
                };

                // Only the launch matters here, so the returned process handle is released at once.
                System.Diagnostics.Process.Start(startInfo)?.Dispose();
            }

            // Wait for Blip to initialize and create the IPC pipe
            // Use polling approach: check every PipeCheckIntervalMs for up to LaunchWaitMs
            DateTime startTime = DateTime.UtcNow;
            // The probe runs even when Blip was already running, so an instance that is running
            // but has no pipe yet gets the same wait.
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < LaunchWaitMs)
            {
                await Task.Delay(PipeCheckIntervalMs);

                // Check if pipe is now available (Blip is initialized)
                try
                {
                    using var pipe = new NamedPipeClientStream(
                        ".",
                        PipeName,
                        PipeDirection.Out);

                    // Each successful probe opens and then drops a real connection before the
                    // actual send reconnects.
                    await pipe.ConnectAsync(PipeCheckIntervalMs); // Short timeout for checking
                    return true; // Pipe is available!
                }
                catch
                {
                    // Pipe not ready yet, continue polling
                }
            }

            // Pipe never became available within timeout
            return false;
        }
        catch
        {
            return false;
        }
    }
}
