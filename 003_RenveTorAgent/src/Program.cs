using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Agent.Tray;
using RenveTor.Shared;

namespace RenveTor.Agent;

/// <summary>
/// Point d'entrée : <c>RenveTor.Agent &lt;code-session&gt;</c>. Relais, jeton, dossier des plugins
/// et chemins des processus compagnons sont lus par <see cref="WindowsRuntimeSettings"/> ; un
/// compagnon sans chemin configuré n'est pas lancé.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var log = Logger.Instance;
        var relayUrl = WindowsRuntimeSettings.GetString("Agent", "RWS_AGENT_RELAY_URL", "AgentRelayUrl")
            ?? WindowsRuntimeSettings.GetString("Host", "RWS_RELAY_URL", "RelayUrl");
        if (args.Length < 1 || relayUrl is null)
        {
            Console.Error.WriteLine("usage: RenveTor.Agent <session-code>   (RWS_AGENT_RELAY_URL ou RWS_RELAY_URL requis)");
            return 2;
        }
        // Liste ordonnée des relais (séparés comme dans le fichier des relais) ; le premier est le primaire.
        var relayUrls = AgentClient.ParseRelayList(relayUrl);
        var relaysFile = WindowsRuntimeSettings.GetString("Agent", "RWS_RELAYS_FILE", "RelaysFile");
        var sessionCode = args[0];
        var token = WindowsRuntimeSettings.GetString("Host", "RWS_INSTALL_TOKEN", "", "InstallToken");
        var pluginsDir = WindowsRuntimeSettings.GetString("Agent", "RWS_PLUGINS_DIR",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveTor", "plugins"), "PluginsDir");
        var helperExe = WindowsRuntimeSettings.GetString("Agent", "RWS_HELPER_EXE_PATH", "HelperExePath") ?? "";
        var pluginHostExe = WindowsRuntimeSettings.GetString("Agent", "RWS_PLUGINHOST_EXE_PATH", "PluginHostExePath") ?? "";
        var videoHostExe = WindowsRuntimeSettings.GetString("Agent", "RWS_VIDEOHOST_EXE_PATH", "VideoHostExePath") ?? "";
        var psHostExe = WindowsRuntimeSettings.GetString("Agent", "RWS_PSHOST_EXE_PATH", "PsHostExePath") ?? "";
        var bridgeExe = WindowsRuntimeSettings.GetString("Agent", "RWS_WEBRTC_BRIDGE_EXE_PATH", "WebRtcBridgeExePath");

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };

        AgentClient? client = null;
        void SendText(byte[] json)
        {
            // Après mux.ready:ack, le JSON de contrôle passe par le canal MUX CONTROL.
            if (client is null) return;
            if (client.MuxReady) client.SendMux(MuxChannelId.Control, json);
            else client.SendJson(json);
        }

        var audit = new AgentAuditSink(SendText);
        MessageRouter? routerRef = null;
        using var helper = new HelperClient(helperExe, audit);
        // VideoHost : second Helper dédié à la vidéo, créé par le routeur sur opt-in (videohost:set).
        HelperClient? CreateVideoHost()
        {
            if (!WindowsRuntimeSettings.GetBool("Agent", "RWS_VIDEOHOST_ENABLED", true, "VideoHostEnabled") || !File.Exists(videoHostExe)) return null;
            var videoHost = new HelperClient(videoHostExe, audit, "videohost");
            videoHost.OnExited += () => routerRef?.NotifyVideoSourceCrashed("videohost");
            videoHost.Start();
            return videoHost;
        }

        // Les messages du plugin-host pour le relais passent aussi par l'audit (cycle de vie des jobs).
        using var pluginHost = new PluginHostManager(pluginHostExe, helperExe, pluginsDir,
            json => { audit.ObserveOutgoingRelayMessage(json); SendText(json); }, helper);
        // Le client du plugin-host est créé par PluginHostManager, sans audit : ses events le rapportent.
        int? pluginHostPid = null;
        pluginHost.OnReady += () => audit.ChildStarted("pluginhost", pluginHostPid = pluginHost.ProcessId);
        pluginHost.OnExited += () => { audit.ChildExited("pluginhost", pluginHostPid); return Task.CompletedTask; };
        using var psHost = new PsHostClient(psHostExe, audit);
        using var bridge = bridgeExe is null ? null : new WebRtcBridgeClient(bridgeExe, audit);
        var dispatcher = new ToolDispatcher(new BuiltinTools(), pluginHost, psHost);
        using var router = new MessageRouter(
            SendText, dispatcher, pluginHost, helper,
            sendBinary: (frame, keyframe) => client?.SendBinary(frame, keyframe),
            sendBinaryPooled: (buffer, length, keyframe) => client?.SendBinaryPooled(buffer, length, keyframe),
            videoHostFactory: CreateVideoHost,
            sendBinaryReliable: frame => client?.SendBinaryReliable(frame),
            webRtcBridge: bridge,
            psHost: psHost,
            audit: audit,
            sendJsonLegacy: json => client?.SendJson(json));
        routerRef = router;
        router.SetSessionCode(sessionCode);
        using var tray = new TrayIpcServer(router);
        router.TrayServer = tray;

        async Task OnMessage(JsonDocument doc)
        {
            if (doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String
                && type.GetString() == "session:joined")
            {
                client!.MarkSessionJoined();
                audit.MarkSessionReady();
            }
            await router.HandleAsync(doc).ConfigureAwait(false);
        }

        client = new AgentClient(relayUrls[0], sessionCode, token, OnMessage,
            onBinary: router.HandleBinary,
            onTlsInspection: router.NotifyTlsInspection,
            relayUrls: relayUrls, relaysFilePath: relaysFile,
            onMuxFrame: async frame =>
            {
                if (!MuxProtocol.IsJsonPayloadChannel(frame.Header.ChannelId))
                {
                    router.HandleBinary(frame.Payload);
                    return;
                }
                if (!MuxProtocol.TryParseJsonPayload(frame, out var doc, out var error) || doc is null)
                {
                    log.Warn($"[mux] payload JSON invalide : {error}");
                    return;
                }
                router.MarkIncomingMuxToolRequest(doc);
                await OnMessage(doc).ConfigureAwait(false);
            });
        client.OnWsDetached = audit.MarkSessionDetached;
        helper.OnExited += () => router.NotifyVideoSourceCrashed("helper");

        helper.Start();
        pluginHost.Start();
        _ = psHost.StartAsync();
        bridge?.Start();
        using var turn = bridge is null ? null : new TurnConfigurator(bridge, relayUrls[0], sessionCode, token, cts.Token);
        _ = turn?.StartAsync();
        tray.Start();
        log.Info($"[agent] démarrage session={sessionCode} relais={relayUrl}");
        await client.RunAsync(cts.Token).ConfigureAwait(false);
        await client.DisposeAsync().ConfigureAwait(false);
        return 0;
    }
}

public sealed record InputRequest(string Method, JsonNode Params);
public sealed record PsHostInfo(int Port, string Path);
public sealed record BridgeRequest(string Id, string Method, JsonNode Params);
/// <summary>
/// The trailing underscore keeps this property from sharing the enclosing record's name, which C#
/// forbids for a member; any JSON name mapping is not set here.
/// </summary>
public sealed record HelperReply(HelperReplyInner HelperReply_);
public sealed record HelperReplyInner(string Id, object Result);
public sealed record HelperReplyError(HelperReplyInnerError HelperReply_);
public sealed record HelperReplyInnerError(string Id, string Error);
/// <summary>
/// Candidate stays a JsonElement so the ICE candidate is passed on with its original JSON shape.
/// </summary>
public sealed record WebrtcIcePayload(string Type, string OperatorId, JsonElement Candidate, bool FromBridge);
public sealed record WebrtcStatePayload(string Type, string OperatorId, string State);
public sealed record AgentDependenciesPayload(string Type, object Report);
