using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

public class AgentClientTests
{
    [Fact]
    public async Task Joins_with_bearer_and_reconnects_after_the_relay_drops()
    {
        using var relay = new TestRelay();
        var received = new List<string>();
        await using var client = new AgentClient(relay.Url, "abc123", relay.Token, doc =>
        {
            lock (received) received.Add(doc.RootElement.GetProperty("type").GetString()!);
            return Task.CompletedTask;
        });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = client.RunAsync(cts.Token);

        var (ws, auth) = relay.NextConnection();
        Assert.Equal("Bearer secret", auth);
        var join = await TestRelay.ReceiveTypeAsync(ws, "session:join");
        Assert.Equal("ABC123", join.GetProperty("sessionCode").GetString());
        Assert.Equal("agent", join.GetProperty("role").GetString());
        await TestRelay.SendAsync(ws, "{\"type\":\"session:joined\",\"sessionCode\":\"ABC123\"}");
        await WaitUntil(() => { lock (received) return received.Contains("session:joined"); });

        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "restart", CancellationToken.None);
        var (again, _) = relay.NextConnection();
        Assert.Equal("ABC123", (await TestRelay.ReceiveTypeAsync(again, "session:join")).GetProperty("sessionCode").GetString());
        Assert.NotNull(client.WsDisconnectedSinceUtc);
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Rotates_to_the_next_relay_after_failures_on_the_first()
    {
        using var relay = new TestRelay();
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var unreachable = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        await using var client = new AgentClient(unreachable, "abc123", relay.Token, _ => Task.CompletedTask,
            relayUrls: new[] { unreachable, relay.Url });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = client.RunAsync(cts.Token);
        var (ws, _) = relay.NextConnection(20000);
        Assert.Equal("ABC123", (await TestRelay.ReceiveTypeAsync(ws, "session:join")).GetProperty("sessionCode").GetString());
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task A_refused_token_is_retried_with_backoff()
    {
        using var relay = new TestRelay { Token = "other" };
        await using var client = new AgentClient(relay.Url, "abc123", "secret", _ => Task.CompletedTask);
        using var cts = new CancellationTokenSource();
        var started = DateTime.UtcNow;
        var run = client.RunAsync(cts.Token);
        await WaitUntil(() => Volatile.Read(ref relay.Refused) >= 2, 10000);
        // The first retry waits at least the 1 s floor of the backoff.
        Assert.True(DateTime.UtcNow - started >= TimeSpan.FromSeconds(1));
        Assert.Empty(relay.Connections);
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Mux_handshake_arms_the_data_plane_only_after_the_ack()
    {
        using var relay = new TestRelay();
        var frames = new List<MuxFrame>();
        await using var client = new AgentClient(relay.Url, "abc123", relay.Token, _ => Task.CompletedTask,
            onMuxFrame: f => { lock (frames) frames.Add(f); return Task.CompletedTask; });
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var run = client.RunAsync(cts.Token);
        var (ws, _) = relay.NextConnection();
        await TestRelay.ReceiveTypeAsync(ws, "session:join");

        await TestRelay.SendAsync(ws, "{\"type\":\"mux.handshake\",\"version\":1,\"agentPeerIndex\":7,\"maxPayloadBytes\":4096}");
        var ready = await TestRelay.ReceiveTypeAsync(ws, "mux.ready");
        Assert.Equal(4096, ready.GetProperty("maxPayloadBytes").GetInt32());
        Assert.Contains("CONTROL", ready.GetProperty("channels").EnumerateArray().Select(c => c.GetString()));
        Assert.False(client.MuxReady);

        await TestRelay.SendAsync(ws, "{\"type\":\"mux.ready:ack\"}");
        await WaitUntil(() => client.MuxReady);

        var payload = Encoding.UTF8.GetBytes("{\"type\":\"chat\",\"text\":\"hi\"}");
        var frame = MuxProtocol.Encode(new MuxFrame(new MuxHeader(0, MuxChannelId.Control, MuxFlags.None, 2, 7, 5, MuxProtocol.PluginNone, MuxRoutingScope.UnicastPeer, 0), payload));
        await ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);
        await WaitUntil(() => { lock (frames) return frames.Count == 1; });
        Assert.Equal(5u, frames[0].Header.StreamId);

        // Agent frames carry the negotiated peer index.
        client.SendMux(MuxChannelId.Control, payload, toPeerIdx: 2);
        var (kind, data) = await TestRelay.ReceiveAsync(ws);
        Assert.Equal(WebSocketMessageType.Binary, kind);
        var back = MuxProtocol.Decode(data);
        Assert.Equal((ushort)7, back.Header.FromPeerIdx);
        Assert.Equal(payload, back.Payload);
        cts.Cancel();
        await run;
    }

    internal static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }
}
