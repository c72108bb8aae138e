/*
 * Test helper that runs an HttpListener on a free loopback port and hands each incoming request to
 * its own task. The response is closed once the handler ends or throws. Its static helpers write a
 * status with a UTF-8 body, read a request body, exchange text WebSocket messages and poll a
 * condition.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace FenroDex.Tests;

/// <summary>A small HTTP/WebSocket server on 127.0.0.1 that hands every request to a handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        // Binding a TcpListener to port 0 lets the OS choose a free port, which is read back and
        // released before HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and that ends the
                // accept loop.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    // The response is closed in finally so the client is not left waiting when the
                    // handler throws; an error from closing is ignored.
                    try { await handler(ctx); }
                    finally { try { ctx.Response.Close(); } catch { } }
                });
            }
        });
    }

    public static async Task Reply(HttpListenerContext ctx, int status, string body)
    {
        ctx.Response.StatusCode = status;
        var bytes = Encoding.UTF8.GetBytes(body);
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }

    public static async Task<string> ReadBody(HttpListenerContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public static async Task<string> ReceiveText(WebSocket ws)
    {
        var buffer = new byte[8192];
        var text = new StringBuilder();
        WebSocketReceiveResult r;
        // A message can arrive in several frames, so receiving continues until EndOfMessage,
        // appending each frame's text.
        do
        {
            r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            text.Append(Encoding.UTF8.GetString(buffer, 0, r.Count));
        } while (!r.EndOfMessage);
        return text.ToString();
    }

    public static Task SendText(WebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Waits (up to 10 s) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(20);
        }
    }

    public void Dispose() => _listener.Close();
}
