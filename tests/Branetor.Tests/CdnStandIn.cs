using System.Net;
using System.Net.Sockets;

namespace Branetor.Tests;

/// <summary>A stand-in of Roblox's setup CDN on 127.0.0.1: serves the given files by path, 404 for the rest.</summary>
internal sealed class CdnStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyDictionary<string, byte[]> _files;

    /// <summary>The base address, in the form RobloxDeployment.CdnHosts takes.</summary>
    public string Address { get; } = $"http://127.0.0.1:{FreePort()}/";

    public CdnStandIn(IReadOnlyDictionary<string, byte[]> files)
    {
        _files = files;
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>An address where nothing listens: a mirror that is down.</summary>
    public static string DeadAddress() => $"http://127.0.0.1:{FreePort()}/";

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var response = context.Response;
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
            {
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else response.StatusCode = 404;
        }
    }

    public void Dispose() => _listener.Close();
}
