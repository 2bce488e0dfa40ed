using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

public class RdpDependenciesAuditTests
{
    [Fact]
    public async Task Rdp_open_carries_bytes_both_ways_in_RD_frames()
    {
        var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        try
        {
            using var harness = new RouterHarness();
            var tunnelId = Guid.NewGuid();
            await harness.HandleAsync($"{{\"type\":\"rdp:open\",\"tunnelId\":\"{tunnelId}\",\"targetHost\":\"127.0.0.1\",\"targetPort\":{((IPEndPoint)target.LocalEndpoint).Port}}}");
            using var accepted = await target.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            await accepted.GetStream().WriteAsync("hello"u8.ToArray());
            Assert.True(harness.SentBinary.TryTake(out var frame, 10000));
            Assert.Equal("RD", Encoding.ASCII.GetString(frame, 0, 2));
            Assert.Equal(tunnelId, new Guid(frame.AsSpan(2, 16)));
            Assert.Equal("hello", Encoding.UTF8.GetString(frame, 18, frame.Length - 18));

            harness.Router.HandleBinary([(byte)'R', (byte)'D', .. tunnelId.ToByteArray(), .. "ping"u8.ToArray()]);
            var buffer = new byte[4];
            await accepted.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("ping", Encoding.UTF8.GetString(buffer));
        }
        finally { target.Stop(); }
    }

    [Fact]
    public async Task Rdp_sessions_are_listed_and_closed_through_wts()
    {
        using var harness = new RouterHarness();
        await harness.HandleAsync("{\"type\":\"rdp:list_sessions\",\"requestId\":\"l1\"}");
        var list = harness.Expect("rdp:list_sessions:result");
        Assert.Equal("l1", list.GetProperty("requestId").GetString());
        Assert.Equal(OperatingSystem.IsWindows(), list.GetProperty("sessions").GetArrayLength() > 0);

        await harness.HandleAsync("{\"type\":\"rdp:close_session\",\"requestId\":\"c1\"}");
        Assert.Equal("sessionId manquant", harness.Expect("rdp:close_session:result").GetProperty("error").GetString());
        if (OperatingSystem.IsWindows()) return;
        await harness.HandleAsync("{\"type\":\"rdp:close_session\",\"requestId\":\"c2\",\"sessionId\":2}");
        var closed = harness.Expect("rdp:close_session:result");
        Assert.False(closed.GetProperty("ok").GetBoolean());
        Assert.Contains("wtsapi32", closed.GetProperty("error").GetString());
    }

    [Fact]
    public async Task The_join_carries_a_dependency_report_of_this_machine()
    {
        using var harness = new RouterHarness();
        await harness.JoinAsync();
        var report = harness.Expect("agent:dependencies").GetProperty("report");
        Assert.Equal($@"{Environment.UserDomainName}\{Environment.UserName}", report.GetProperty("accountName").GetString());
        Assert.Equal(Environment.IsPrivilegedProcess, report.GetProperty("isAdmin").GetBoolean());
        var items = report.GetProperty("items").EnumerateArray().ToDictionary(i => i.GetProperty("id").GetString()!);
        // No helper program is configured here, and without it no codec is probed.
        Assert.Equal("missing", items["helper"].GetProperty("state").GetString());
        Assert.Equal("missing", items["codec-h264"].GetProperty("state").GetString());
        Assert.True(items["codec-h264"].GetProperty("required").GetBoolean());
        Assert.False(items["codec-av1"].GetProperty("required").GetBoolean());
    }

    [Fact]
    public async Task Audit_events_wait_for_the_join_and_carry_safe_action_names()
    {
        using var harness = new RouterHarness();
        await harness.HandleAsync("{\"type\":\"rds:shadow_stop\",\"shadowId\":\"nope\"}");
        Assert.False(harness.Sent.TryTake(out _, 200));

        await harness.JoinAsync();
        var stop = HostPrivAndShadowTests.ExpectAudit(harness, "agent_rds_shadow_stop");
        Assert.Equal("nope", stop.GetProperty("shadowId").GetString());
        Assert.False(stop.GetProperty("ok").GetBoolean());

        harness.Audit.ObserveOutgoingRelayMessage(Encoding.UTF8.GetBytes(
            "{\"v\":1,\"family\":\"live\",\"type\":\"plugin\",\"op\":\"job.event\",\"payload\":{\"pluginId\":\"p\",\"jobId\":\"j\",\"event\":{\"type\":\"Done\"}}}"));
        Assert.Equal("j", HostPrivAndShadowTests.ExpectAudit(harness, "agent_plugin_job_done").GetProperty("jobId").GetString());
    }

    [Fact]
    public async Task Trace_start_streams_trace_events_of_what_passes()
    {
        using var harness = new RouterHarness();
        await harness.HandleAsync("{\"type\":\"agent:trace:start\",\"ttlMs\":60000}");
        await harness.HandleAsync("{\"type\":\"rdp:list_sessions\",\"requestId\":\"t1\"}");
        var inbound = harness.Expect("agent:trace:event").GetProperty("event");
        Assert.Equal(("in_agent", "rdp:list_sessions"), (inbound.GetProperty("dir").GetString(), inbound.GetProperty("msgType").GetString()));
        var outbound = harness.Expect("agent:trace:event").GetProperty("event");
        Assert.Equal(("out_agent", "rdp:list_sessions:result"), (outbound.GetProperty("dir").GetString(), outbound.GetProperty("msgType").GetString()));

        harness.Expect("rdp:list_sessions:result");

        // The stop command is the last message traced.
        await harness.HandleAsync("{\"type\":\"agent:trace:stop\"}");
        Assert.Equal("agent:trace:stop", harness.Expect("agent:trace:event").GetProperty("event").GetProperty("msgType").GetString());
        await harness.HandleAsync("{\"type\":\"rdp:list_sessions\",\"requestId\":\"t2\"}");
        Assert.True(harness.Sent.TryTake(out var next, 10000));
        Assert.Equal("rdp:list_sessions:result", next.GetProperty("type").GetString());
    }

    [Fact]
    public void Traced_bodies_mask_header_style_secret_keys()
    {
        System.Text.Json.Nodes.JsonObject? traced = null;
        var sink = new TraceSink(ev => traced = ev);
        sink.Start(bodies: true, filterType: null, ttlMs: 60000, hostBodiesAllowed: true);
        sink.Capture("in_agent", JsonDocument.Parse("{\"type\":\"http:call\",\"headers\":{\"X-Api-Key\":\"k-123\",\"Accept\":\"json\"}}").RootElement, 80);
        var headers = traced!["event"]!["body"]!["headers"]!;
        Assert.Equal(("***", "json"), (headers["X-Api-Key"]!.GetValue<string>(), headers["Accept"]!.GetValue<string>()));
    }
}
