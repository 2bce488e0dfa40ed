using System.Net;
using System.Text;
using RenveTor.Agent;

namespace RenveTor.Tests;

public class MuxAndRoutingTests
{
    private static MuxHeader Header(MuxChannelId channel, MuxFlags flags = MuxFlags.None, MuxRoutingScope scope = MuxRoutingScope.UnicastPeer)
        => new(0, channel, flags, 1, 2, 3, MuxProtocol.PluginNone, scope, 4);

    [Fact]
    public void Mux_header_round_trips_little_endian_and_rejects_bad_frames()
    {
        var bytes = MuxProtocol.Encode(new MuxFrame(Header(MuxChannelId.Rdp, MuxFlags.Keyframe), new byte[] { 9, 8 }));
        Assert.Equal(MuxProtocol.HeaderSize + 2, bytes.Length);
        Assert.Equal("RWS\0", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(7, bytes[8]);
        var frame = MuxProtocol.Decode(bytes);
        Assert.Equal(MuxChannelId.Rdp, frame.Header.ChannelId);
        Assert.Equal(MuxFlags.Keyframe, frame.Header.Flags);
        Assert.Equal((ushort)4, frame.Header.TargetOperatorId);
        Assert.Equal(new byte[] { 9, 8 }, frame.Payload);

        var unknownChannel = (byte[])bytes.Clone();
        unknownChannel[8] = 11;
        Assert.False(MuxProtocol.TryDecode(unknownChannel, out _, out var error));
        Assert.StartsWith("mux_unknown_channel", error);
        var reservedFlag = (byte[])bytes.Clone();
        reservedFlag[10] = 0x40;
        Assert.StartsWith("mux_reserved_flags", Assert.Throws<FormatException>(() => MuxProtocol.Decode(reservedFlag)).Message);
        Assert.False(MuxProtocol.TryDecode(bytes.AsSpan(0, bytes.Length - 1), out _, out error));
        Assert.StartsWith("mux_length_mismatch", error);
        Assert.False(MuxProtocol.TryDecode(bytes, out _, out error, maxPayloadBytes: 1));
        Assert.StartsWith("mux_payload_exceeds_max", error);
        Assert.Throws<ArgumentException>(() => new MuxFrame(Header(MuxChannelId.Video, scope: (MuxRoutingScope)4)));
    }

    [Fact]
    public void Delivery_classes_follow_the_channel()
    {
        Assert.Equal(MuxDeliveryClass.DroppableRealtime, MuxProtocol.DeliveryClass(MuxChannelId.Video));
        Assert.Equal(MuxDeliveryClass.Bulk, MuxProtocol.DeliveryClass(MuxChannelId.File));
        Assert.Equal(MuxDeliveryClass.ReliableData, MuxProtocol.DeliveryClass(MuxChannelId.Rdp));
        Assert.Equal(MuxDeliveryClass.ReliableControl, MuxProtocol.DeliveryClass(MuxChannelId.Chat));
        Assert.Throws<ArgumentException>(() => MuxProtocol.EncodeJsonPayload(MuxChannelId.Video, w => { }));
    }

    [Fact]
    public async Task Router_keys_legacy_frames_by_type_and_v1_frames_by_family_type_op()
    {
        using var harness = new RouterHarness();
        await harness.HandleAsync("{\"type\":\"agent:credential_key_request\",\"requestId\":\"k1\"}");
        Assert.Equal("k1", harness.Expect("agent:credential_key").GetProperty("requestId").GetString());

        await harness.JoinAsync();
        await harness.HandleAsync("{\"v\":1,\"family\":\"control\",\"type\":\"plugin\",\"op\":\"snapshot\",\"id\":\"s1\"}");
        var reply = harness.Expect("plugin");
        Assert.Equal("snapshot.result", reply.GetProperty("op").GetString());
        Assert.Equal("s1", reply.GetProperty("id").GetString());
        Assert.Equal(1, reply.GetProperty("v").GetInt32());

        // Without v=1 the same frame falls back to its plain type, which no handler takes.
        await harness.HandleAsync("{\"family\":\"control\",\"type\":\"plugin\",\"op\":\"snapshot\",\"id\":\"s2\"}");
        Assert.False(harness.Sent.TryTake(out var stray, 300) && stray.GetProperty("type").GetString() == "plugin");
    }

    [Fact]
    public async Task Doh_resolves_through_the_first_resolver_that_answers()
    {
        using var listener = new HttpListener();
        var port = new Random().Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                var ok = ctx.Request.Url!.AbsolutePath == "/good" && ctx.Request.QueryString["name"] == "relay.example" && ctx.Request.QueryString["type"] == "A";
                ctx.Response.StatusCode = ok ? 200 : 500;
                var body = Encoding.UTF8.GetBytes("{\"Answer\":[{\"type\":5,\"data\":\"alias.example.\"},{\"type\":1,\"data\":\"127.0.0.9\"}]}");
                if (ok) await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        var addresses = await RenveTor.Net.DohConnector.ResolveAsync("relay.example",
            new[] { $"http://127.0.0.1:{port}/bad", $"http://127.0.0.1:{port}/good" }, CancellationToken.None);
        Assert.Equal(new[] { IPAddress.Parse("127.0.0.9") }, addresses);
        await Assert.ThrowsAsync<HttpRequestException>(() => RenveTor.Net.DohConnector.ResolveAsync("relay.example",
            new[] { $"http://127.0.0.1:{port}/bad" }, CancellationToken.None));
    }
}
