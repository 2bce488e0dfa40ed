using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace RenveTor.Tests;

/// <summary>In-test relay: accepts agent WebSockets on /ws and queues what they send.</summary>
internal sealed class TestRelay : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string Token { get; set; } = "secret";
    public BlockingCollection<(WebSocket Socket, string? Authorization)> Connections { get; } = new();
    public int Refused;

    public TestRelay()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var auth = ctx.Request.Headers["Authorization"];
            if (auth != "Bearer " + Token)
            {
                Interlocked.Increment(ref Refused);
                ctx.Response.StatusCode = 401;
                ctx.Response.Close();
                continue;
            }
            var wsCtx = await ctx.AcceptWebSocketAsync(null);
            Connections.Add((wsCtx.WebSocket, auth));
        }
    }

    public (WebSocket Socket, string? Authorization) NextConnection(int timeoutMs = 15000)
    {
        Assert.True(Connections.TryTake(out var c, timeoutMs), "no agent connection");
        return c;
    }

    public static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket ws, int timeoutMs = 10000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        var buffer = new byte[1 << 16];
        var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, cts.Token);
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return (r.MessageType, ms.ToArray());
        }
    }

    /// <summary>Next text message whose type is <paramref name="type"/>, skipping the others.</summary>
    public static async Task<JsonElement> ReceiveTypeAsync(WebSocket ws, string type, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            Assert.True(left > 0, "no " + type);
            var (kind, data) = await ReceiveAsync(ws, left);
            if (kind != WebSocketMessageType.Text) continue;
            var root = JsonDocument.Parse(data).RootElement;
            if (root.TryGetProperty("type", out var t) && t.GetString() == type) return root;
        }
    }

    public static Task SendAsync(WebSocket ws, string json)
        => ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    public void Dispose() => _listener.Close();
}
