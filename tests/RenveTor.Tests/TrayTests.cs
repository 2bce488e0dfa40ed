using RenveTor.Agent.Tray;

namespace RenveTor.Tests;

public sealed class TrayTests : IDisposable
{
    private readonly RouterHarness h = new();
    private readonly TrayIpcServer tray;
    private readonly StandInProcess standIn;

    public TrayTests()
    {
        var pipe = "RenveTor.Tray.test-" + Guid.NewGuid().ToString("N")[..8];
        tray = new TrayIpcServer(h.Router, pipe);
        h.Router.TrayServer = tray;
        tray.Start();
        standIn = new StandInProcess("TrayStandIn", pipe);
        standIn.Expect("relay:status");
    }

    public void Dispose()
    {
        standIn.Dispose();
        tray.Dispose();
        h.Dispose();
    }

    [Fact]
    public async Task Chat_elevation_and_support_go_between_relay_and_tray()
    {
        await h.HandleAsync("""{"type":"chat","fromPeerId":"op1","text":"hello user"}""");
        Assert.Contains("\"from\":\"op1\"", standIn.Expect("hello user"));
        standIn.WriteLine("""{"type":"chat","text":"hello operator"}""");
        Assert.Equal("hello operator", h.Expect("chat").GetProperty("text").GetString());

        await h.HandleAsync("""{"type":"elevation:request","reason":"driver"}""");
        Assert.Equal("unavailable", h.Expect("elevation:status").GetProperty("state").GetString());
        Assert.Contains("\"reason\":\"driver\"", standIn.Expect("elevation:requested"));
        standIn.WriteLine("""{"type":"elevation:request","paths":["/tmp/a"],"reason":"admin"}""");
        Assert.Equal("/tmp/a", h.Expect("elevation:clientRequest").GetProperty("paths")[0].GetString());

        var pending = h.HandleAsync("""{"type":"support:request","operator":{"displayName":"Alice"}}""");
        Assert.Contains("\"operator\":\"Alice\"", standIn.Expect("\"type\":\"support:request\""));
        standIn.WriteLine("""{"id":"support-1","result":{"approved":true}}""");
        await pending;
        Assert.True(h.Expect("support:decision").GetProperty("approved").GetBoolean());
    }

    [Fact]
    public async Task Support_is_auto_accepted_only_in_auto_mode_when_not_busy()
    {
        standIn.WriteLine("""{"type":"status","controlMode":"auto","busy":false}""");
        while (tray.ControlMode != "auto") await Task.Delay(20);
        await h.HandleAsync("""{"type":"support:request"}""");
        Assert.True(h.Expect("support:decision").GetProperty("approved").GetBoolean());

        // Busy: the tray is asked, and its refusal is the answer.
        standIn.WriteLine("""{"type":"status","controlMode":"auto","busy":true}""");
        while (!tray.Busy) await Task.Delay(20);
        var pending = h.HandleAsync("""{"type":"support:request"}""");
        var asked = standIn.Expect("\"type\":\"support:request\"");
        standIn.WriteLine($$$"""{"id":"{{{asked.Split('"')[3]}}}","result":{"approved":false}}""");
        await pending;
        Assert.False(h.Expect("support:decision").GetProperty("approved").GetBoolean());

        // Without a tray there is nobody to decide: refused.
        h.Router.TrayServer = null;
        await h.HandleAsync("""{"type":"support:request"}""");
        Assert.False(h.Expect("support:decision").GetProperty("approved").GetBoolean());
    }

    [Fact]
    public async Task The_tray_state_ends_with_its_connection()
    {
        standIn.WriteLine("""{"type":"status","controlMode":"auto","busy":false}""");
        while (tray.ControlMode != "auto") await Task.Delay(20);
        standIn.Dispose();
        for (var i = 0; i < 100 && tray.ControlMode is not null; i++) await Task.Delay(50);
        await h.HandleAsync("""{"type":"support:request"}""");
        Assert.False(h.Expect("support:decision").GetProperty("approved").GetBoolean());
    }
}
