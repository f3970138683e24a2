using System.Net;
using System.Net.Sockets;

namespace WinClip.Tests;

/// <summary>Serves fixed bodies by path on 127.0.0.1, for the update feed and installer downloads.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files;

    public LoopbackServer(Dictionary<string, byte[]> files)
    {
        _files = files;
        // The prefix needs a fixed port, so a free one is found first.
        BaseUrl = $"http://127.0.0.1:{FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serve loop runs in the background. GetContextAsync throws once the listener is
        // closed, which ends it.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                // Matching uses the path only, so the query is ignored. Unknown paths get 404 with
                // no body.
                var found = _files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found)
                {
                    context.Response.ContentLength64 = body!.Length;
                    context.Response.OutputStream.Write(body);
                }
                context.Response.Close();
            }
        });
    }

    public string BaseUrl { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the OS pick a free port, which is read back before the probe stops.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
