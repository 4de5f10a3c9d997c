// Stand-in for the web servers the program talks to, for the tests: a link shortener whose short
// links answer 301 with their target, and a plain file host that serves an update feed. It listens
// on 127.0.0.1 only, on a free port.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace BrowserChooser.Stubs;

/// <summary>
/// A small HTTP server on the loopback address. Short links live under /s/; any other path is a
/// file of the folder given, if one was.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Uri> _links = new();
    private readonly string? _folder;
    private int _nextLink;

    /// <summary>Starts listening; <paramref name="folder"/> is the folder whose files are served.</summary>
    public StubServer(string? folder = null)
    {
        _folder = folder;
        // The port is taken from the system and released, so that the listener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The server's root, such as http://127.0.0.1:40123/.</summary>
    public Uri BaseUri { get; }

    /// <summary>Returns a new short link on this server that redirects to <paramref name="target"/>.</summary>
    public Uri Shorten(Uri target)
    {
        var key = Interlocked.Increment(ref _nextLink).ToString();
        _links[key] = target;
        return new Uri(BaseUri, "s/" + key);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            string? file = _folder is null ? null : Path.Combine(_folder, path.TrimStart('/'));
            if (path.StartsWith("/s/") && _links.TryGetValue(path[3..], out var target))
            {
                response.StatusCode = 301;
                response.RedirectLocation = target.AbsoluteUri;
            }
            else if (file is not null && File.Exists(file))
            {
                var body = await File.ReadAllBytesAsync(file);
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }
    }

    /// <summary>Stops listening.</summary>
    public void Dispose() => _listener.Close();
}
