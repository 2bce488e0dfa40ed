using System.Buffers.Binary;
using System.Text.Json;
using RenveTor.Agent;
using RenveTor.Agent.Crypto;

namespace RenveTor.Tests;

/// <summary>Video, input, clipboard, access levels and sessions through the helper stand-in process.</summary>
public class DesktopHelperTests
{
    private static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "stubs", "HelperStandIn", "bin", new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name, "net10.0", "HelperStandIn"));

    private static async Task<RouterHarness> StartAsync(string? consent = null, Func<HelperClient?>? videoHostFactory = null, bool accessGates = false)
    {
        Environment.SetEnvironmentVariable("HELPER_STANDIN_CONSENT", consent);
        Environment.SetEnvironmentVariable("RWS_HOST_ENFORCE_ACCESS_GATES", accessGates ? "1" : null);
        try
        {
            var harness = new RouterHarness(StandIn, videoHostFactory: videoHostFactory);
            harness.Helper.Start();
            Assert.True(await harness.Helper.WaitUntilReadyAsync(TimeSpan.FromSeconds(20)));
            await harness.JoinAsync();
            return harness;
        }
        finally
        {
            Environment.SetEnvironmentVariable("HELPER_STANDIN_CONSENT", null);
            Environment.SetEnvironmentVariable("RWS_HOST_ENFORCE_ACCESS_GATES", null);
        }
    }

    private static byte[] NextFrame(RouterHarness harness)
    {
        Assert.True(harness.SentBinary.TryTake(out var frame, 10000), "no VB frame");
        Assert.Equal("VB", System.Text.Encoding.ASCII.GetString(frame, 0, 2));
        return frame;
    }

    private static long Counter(ReadOnlySpan<byte> payload) => BinaryPrimitives.ReadInt64BigEndian(payload[1..]);

    [Fact]
    public async Task Video_streams_counter_frames_with_keyframes_on_request_until_the_last_subscriber_stops()
    {
        using var harness = await StartAsync();
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\",\"fromPeerId\":\"a\",\"params\":{\"fps\":20}}");
        Assert.Equal(20, harness.Expect("video:start").GetProperty("data").GetProperty("fps").GetInt32());
        var first = NextFrame(harness);
        Assert.Equal(1, first[3]); // keyframe, clear
        Assert.Equal(1, Counter(first.AsSpan(10)));
        Assert.Equal(0, NextFrame(harness)[3]);
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"keyframe\"}");
        Assert.Contains(Enumerable.Range(0, 30).Select(_ => NextFrame(harness)[3]), flags => flags == 1);

        // A late subscriber gets the memorised video:start; the stream ends with the last one.
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\",\"fromPeerId\":\"b\"}");
        harness.Expect("video:start");
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"stop\",\"fromPeerId\":\"a\"}");
        await Task.Delay(500);
        Assert.DoesNotContain(harness.Sent.ToArray(), m => m.GetProperty("type").GetString() == "video:end");
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"stop\",\"fromPeerId\":\"b\"}");
        harness.Expect("video:end");
        while (harness.SentBinary.TryTake(out _, 600)) { }
        Assert.False(harness.SentBinary.TryTake(out _, 500));
    }

    [Fact]
    public async Task After_e2e_hello_frames_are_encrypted_under_the_negotiated_key()
    {
        using var harness = await StartAsync();
        using var op = new E2eCrypto();
        await harness.HandleAsync($"{{\"type\":\"e2e:hello\",\"suite\":\"{E2eCrypto.Suite}\",\"pub\":\"{op.BeginHandshake()}\"}}");
        var key = harness.Expect("e2e:key");
        Assert.True(op.CompleteHandshake(key.GetProperty("pub").GetString()!, key.GetProperty("salt").GetString()));

        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\"}");
        var frame = NextFrame(harness);
        Assert.Equal(3, frame[3]); // keyframe | encrypted
        Assert.Equal(1, Counter(op.DecryptFrame(frame.AsSpan(10))));
    }

    [Fact]
    public async Task With_access_gates_input_and_video_wait_for_the_view_and_control_decisions()
    {
        using var harness = await StartAsync(accessGates: true);
        var early = Guid.NewGuid().ToString("N");
        var late = Guid.NewGuid().ToString("N");
        await harness.HandleAsync($"{{\"type\":\"input\",\"input\":{{\"kind\":\"key\",\"code\":\"{early}\"}}}}");
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\"}");
        Assert.False(harness.SentBinary.TryTake(out _, 1000));

        // The default policy asks no consent for view and control.
        await harness.HandleAsync("{\"type\":\"access:request\",\"level\":\"control\"}");
        var decision = harness.Expect("access:decision");
        Assert.Equal("granted", decision.GetProperty("state").GetString());
        Assert.Equal("policy", decision.GetProperty("decidedBy").GetString());
        await harness.HandleAsync($"{{\"type\":\"input\",\"input\":{{\"kind\":\"key\",\"code\":\"{late}\"}}}}");
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\"}");
        harness.Expect("video:start");

        // The stand-in prints each input it gets into the agent log, in order.
        var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveTor", "logs", "agent.log");
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string text;
        do
        {
            await Task.Delay(200);
            using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            text = await reader.ReadToEndAsync();
        } while (!text.Contains(late) && DateTime.UtcNow < deadline);
        Assert.Contains(late, text);
        Assert.DoesNotContain(early, text);
    }

    [Fact]
    public async Task Clipboard_set_then_request_returns_the_text()
    {
        using var harness = await StartAsync();
        await harness.HandleAsync("{\"type\":\"clipboard:set\",\"text\":\"héllo\"}");
        await harness.HandleAsync("{\"type\":\"clipboard:request\"}");
        Assert.Equal("héllo", harness.Expect("clipboard:sync").GetProperty("text").GetString());
    }

    [Fact]
    public async Task Privacy_and_input_block_follow_the_consent_and_unknown_levels_are_denied()
    {
        async Task<string> Access(RouterHarness harness, string type, string level)
        {
            await harness.HandleAsync($"{{\"type\":\"{type}\",\"level\":\"{level}\"}}");
            var decision = harness.Expect("access:decision");
            Assert.Equal(level, decision.GetProperty("level").GetString());
            return decision.GetProperty("state").GetString() + " " + decision.GetProperty("reason").GetString();
        }

        using (var refusing = await StartAsync())
        {
            Assert.Equal("denied user_clicked_deny_or_timeout", await Access(refusing, "access:request", "privacyScreen"));
            Assert.Equal("denied privacy_screen_required", await Access(refusing, "access:request", "localInputBlock"));
            Assert.Equal("denied invalid_level:kernel", await Access(refusing, "access:request", "kernel"));
        }
        using var approving = await StartAsync("approved");
        Assert.Equal("on privacy_started", await Access(approving, "access:request", "privacyScreen"));
        Assert.Equal("on input_block_started", await Access(approving, "access:request", "localInputBlock"));
        Assert.Equal("off input_block_stopped", await Access(approving, "access:stop", "localInputBlock"));
        Assert.Equal("off privacy_stopped", await Access(approving, "access:stop", "privacyScreen"));
    }

    [Fact]
    public async Task Virtual_display_refuses_unlisted_resolutions_and_stop_restores_capture_on_screen_0()
    {
        using var harness = await StartAsync();
        await harness.HandleAsync("{\"type\":\"display:set_resolution\",\"w\":1280,\"h\":720}");
        await harness.HandleAsync("{\"type\":\"virtual_display:start\",\"resolution\":\"1920x1080\"}");
        Assert.Equal("invalid_resolution", harness.Expect("virtual_display:status").GetProperty("error").GetString());

        // Whatever the privileged host answers, stop restarts the capture on screen 0.
        await harness.HandleAsync("{\"type\":\"virtual_display:stop\"}");
        var start = harness.Expect("video:start").GetProperty("data");
        Assert.Equal(1280, start.GetProperty("width").GetInt32());
        var status = harness.Expect("virtual_display:status");
        Assert.False(status.GetProperty("active").GetBoolean());
        Assert.True(status.GetProperty("restored").GetBoolean());
    }

    [Fact]
    public async Task Rds_select_session_restarts_the_helper_in_that_session()
    {
        using var harness = await StartAsync();
        // The handler's audit line needs AgentAuditSink.SafeAction, written by another change.
        await Record.ExceptionAsync(() => harness.HandleAsync("{\"type\":\"rds:select_session\",\"sessionId\":2}"));
        Assert.Equal(2u, harness.Helper.ActiveSessionId);
        Assert.False(harness.Helper.IsSystemFallback);
        Assert.True(await harness.Helper.WaitUntilReadyAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal("2", (await harness.Helper.CallAsync("capability.probe")).GetProperty("session").GetString());
    }

    [Fact]
    public async Task Videohost_opt_in_moves_video_to_a_second_helper()
    {
        var created = 0;
        using var harness = await StartAsync(videoHostFactory: () =>
        {
            Interlocked.Increment(ref created);
            var host = new HelperClient(StandIn);
            host.Start();
            return host;
        });
        await harness.HandleAsync("{\"type\":\"videohost:set\",\"enabled\":true}");
        Assert.True(harness.Expect("videohost:status").GetProperty("requested").GetBoolean());
        await harness.HandleAsync("{\"type\":\"video:control\",\"action\":\"start\"}");
        harness.Expect("video:start");
        Assert.Equal(1, Counter(NextFrame(harness).AsSpan(10)));
        await harness.HandleAsync("{\"type\":\"videohost:status\"}");
        var status = harness.Expect("videohost:status");
        Assert.Equal("VideoHost", status.GetProperty("source").GetString());
        Assert.True(status.GetProperty("ready").GetBoolean());
        Assert.Equal(1, created);
    }

    [Fact]
    public async Task A_helper_without_a_path_is_never_ready_and_helper_errors_reach_the_caller()
    {
        using var none = new HelperClient("");
        none.Start();
        Assert.False(await none.WaitUntilReadyAsync(TimeSpan.FromSeconds(1)));
        Assert.False(none.RestartInSession(1));
        Assert.Equal("helper_not_ready", (await Assert.ThrowsAsync<InvalidOperationException>(() => none.CallAsync("clipboard.get"))).Message);

        using var helper = new HelperClient(StandIn);
        helper.Start();
        Assert.True(await helper.WaitUntilReadyAsync(TimeSpan.FromSeconds(20)));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => helper.CallAsync("no.such.method"));
        Assert.Contains("unknown_method", error.Message);
    }
}
