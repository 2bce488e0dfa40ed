using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

public class PsHostAndWebRtcTests
{
    private static string ToolRequest(string id, string tool, string @params)
        => $$$"""{"v":1,"family":"control","type":"tool","op":"request","id":"{{{id}}}","payload":{"tool":"{{{tool}}}","params":{{{@params}}}}}""";

    [Fact]
    public async Task Command_run_through_the_powershell_host_is_replayed_with_its_frames()
    {
        using var psHost = new PsHostClient(StandInProcess.Exe("PsHostStandIn"));
        await psHost.StartAsync();
        Assert.True(psHost.IsReady);
        using var h = new RouterHarness(psHost: psHost);
        await h.JoinAsync();

        await h.HandleAsync(ToolRequest("t1", "powershell_session_open", """{"label":"demo"}"""));
        var sessionId = h.Expect("tool").GetProperty("payload").GetProperty("result").GetProperty("psSessionId").GetString();
        await h.HandleAsync(ToolRequest("t2", "powershell_session_exec", $$"""{"psSessionId":"{{sessionId}}","command":"echo replay-me"}"""));
        var exec = h.Expect("tool").GetProperty("payload");
        Assert.True(exec.GetProperty("ok").GetBoolean());
        Assert.Equal("replay-me\n", exec.GetProperty("result").GetProperty("output").GetString());
        // A host error comes back as a failed tool result.
        await h.HandleAsync(ToolRequest("t3", "powershell_session_exec", """{"psSessionId":"nope","command":"true"}"""));
        var failed = h.Expect("tool").GetProperty("payload");
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Contains("unknown session", failed.GetProperty("error").GetString());

        await h.HandleAsync($$"""{"type":"ps:session:replay","requestId":"r1","sessionId":"{{sessionId}}"}""");
        var replay = h.Expect("ps:session:replay:result");
        Assert.True(replay.GetProperty("ok").GetBoolean());
        var frames = replay.GetProperty("result").GetProperty("frames").EnumerateArray().ToList();
        Assert.Equal(new[] { "input:echo replay-me", "output:replay-me\n" },
            frames.Select(f => f.GetProperty("kind").GetString() + ":" + f.GetProperty("text").GetString()));

        await h.HandleAsync($$"""{"type":"ps:session:replay","requestId":"r2","sessionId":"{{sessionId}}","sinceSeq":1}""");
        Assert.Single(h.Expect("ps:session:replay:result").GetProperty("result").GetProperty("frames").EnumerateArray());
        // An unknown session has no frames in the host: the other sources are asked, and none is there.
        await h.HandleAsync("""{"type":"ps:session:replay","requestId":"r3","sessionId":"nope"}""");
        var unknown = h.Expect("ps:session:replay:result");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Equal("r3", unknown.GetProperty("requestId").GetString());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // a relay that sends its ttl as a JSON string: its TURN servers are taken all the same
    public async Task Webrtc_signalling_and_turn_servers_go_through_the_bridge(bool ttlAsString)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var relayUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var relay = ttlAsString ? null : new StandInProcess("RelayStandIn", "--urls", relayUrl, "--token", "secret", "--code", "ABC123",
            "--out", Path.Combine(Path.GetTempPath(), "relay-" + Guid.NewGuid()));
        using var stringTtlRelay = new HttpListener();
        if (ttlAsString)
        {
            stringTtlRelay.Prefixes.Add(relayUrl + "/");
            stringTtlRelay.Start();
            _ = Task.Run(async () =>
            {
                while (stringTtlRelay.IsListening)
                {
                    var ctx = await stringTtlRelay.GetContextAsync();
                    await ctx.Response.OutputStream.WriteAsync("""{"iceServers":[{"urls":"turn:127.0.0.1:3478","username":"u","credential":"c"}],"ttl":"600"}"""u8.ToArray());
                    ctx.Response.Close();
                }
            });
        }
        await WaitForTurnEndpointAsync(relayUrl);

        using var bridge = new WebRtcBridgeClient(StandInProcess.Exe("WebRtcBridgeStandIn"));
        bridge.Start();
        using var turn = new TurnConfigurator(bridge, relayUrl, "ABC123", "secret", CancellationToken.None);
        await turn.StartAsync();
        using var h = new RouterHarness(webRtcBridge: bridge);
        h.Router.SetSessionCode("ABC123");

        await h.HandleAsync("""{"type":"webrtc:request","operatorId":"op1"}""");
        // The bridge's state and candidates may come before or after the offer. The TURN servers read
        // from the relay come back as the bridge's relay candidates.
        string? sdp = null, candidate = null;
        while (sdp is null || candidate is null)
        {
            Assert.True(h.Sent.TryTake(out var msg, 10000), "no offer or relay candidate");
            if (msg.GetProperty("type").GetString() == "webrtc:offer") sdp = msg.GetProperty("sdp").GetString();
            if (msg.GetProperty("type").GetString() != "webrtc:ice") continue;
            Assert.True(msg.GetProperty("fromBridge").GetBoolean());
            var c = msg.GetProperty("candidate").GetProperty("candidate").GetString()!;
            if (c.Contains("typ relay")) candidate = c;
        }
        Assert.Contains("a=msid:ABC123 op1", sdp);
        Assert.Contains("127.0.0.1 3478", candidate);

        await h.HandleAsync("""{"type":"webrtc:answer","operatorId":"op1","sdp":"v=0\r\ns=-\r\n"}""");
        Assert.Equal("connecting", h.Expect("webrtc:state").GetProperty("state").GetString());
        await h.HandleAsync("""{"type":"webrtc:ice","operatorId":"op1","candidate":{"candidate":"candidate:1 1 udp 1 192.0.2.1 9 typ host"}}""");
        Assert.Equal("connected", h.Expect("webrtc:state").GetProperty("state").GetString());
        await h.HandleAsync("""{"type":"webrtc:close","operatorId":"op1"}""");
        Assert.Equal("closed", h.Expect("webrtc:state").GetProperty("state").GetString());
    }

    private static async Task WaitForTurnEndpointAsync(string relayUrl)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "secret");
        for (var i = 0; i < 100; i++)
        {
            try { if ((await http.GetAsync(relayUrl + "/turn/credential")).IsSuccessStatusCode) return; }
            catch (HttpRequestException) { }
            await Task.Delay(200);
        }
        Assert.Fail("relay stand-in did not start");
    }
}
