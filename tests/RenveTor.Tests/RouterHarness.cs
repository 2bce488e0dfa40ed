using System.Collections.Concurrent;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

/// <summary>The router wired as Program wires it, with what it sends captured.</summary>
internal sealed class RouterHarness : IDisposable
{
    public BlockingCollection<JsonElement> Sent { get; } = new();
    public BlockingCollection<byte[]> SentBinary { get; } = new();
    public HelperClient Helper { get; }
    public PluginHostManager PluginHost { get; }
    public AgentAuditSink Audit { get; }
    public MessageRouter Router { get; }

    public RouterHarness(string helperExe = "", string pluginHostExe = "", string? pluginsDir = null,
        Func<HelperClient?>? videoHostFactory = null, PsHostClient? psHost = null, WebRtcBridgeClient? webRtcBridge = null)
    {
        void Send(byte[] json) => Sent.Add(JsonDocument.Parse(json).RootElement.Clone());
        Helper = new HelperClient(helperExe);
        PluginHost = new PluginHostManager(pluginHostExe, helperExe, pluginsDir ?? Path.Combine(Path.GetTempPath(), "no-plugins-" + Guid.NewGuid()), Send, Helper);
        Audit = new AgentAuditSink(Send);
        Router = new MessageRouter(Send, new ToolDispatcher(new BuiltinTools(), PluginHost, psHost), PluginHost, Helper,
            sendBinary: (frame, _) => SentBinary.Add(frame),
            sendBinaryPooled: (buffer, length, _) => SentBinary.Add(buffer.AsSpan(0, length).ToArray()),
            videoHostFactory: videoHostFactory,
            sendBinaryReliable: frame => SentBinary.Add(frame),
            webRtcBridge: webRtcBridge,
            psHost: psHost,
            audit: Audit,
            sendJsonLegacy: Send);
    }

    public Task HandleAsync(string json) => Router.HandleAsync(JsonDocument.Parse(json));

    public async Task JoinAsync(string code = "ABC123")
    {
        await HandleAsync($"{{\"type\":\"session:joined\",\"sessionCode\":\"{code}\"}}");
        Audit.MarkSessionReady();
    }

    /// <summary>Next sent message of <paramref name="type"/>, skipping the others.</summary>
    public JsonElement Expect(string type, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            JsonElement msg = default;
            Assert.True(left > 0 && Sent.TryTake(out msg, left), "no " + type);
            if (msg.TryGetProperty("type", out var t) && t.GetString() == type) return msg;
        }
    }

    public void Dispose()
    {
        Router.Dispose();
        PluginHost.Dispose();
        Helper.Dispose();
    }
}
