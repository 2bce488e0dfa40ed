using RenveTor.Agent.Crypto;
using RenveTor.Agent.FileTransfer;
using RenveTor.Agent.Shadow;
using RenveTor.Agent.Tray;
using RenveTor.Plugin.Abstractions;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Routeur central d'agent. Reçoit un message JSON parsé du WS, le dispatch
/// selon le pattern historique du Hub (`family:type:op`), et envoie les
/// réponses via la callback fournie.
/// </summary>
public sealed partial class MessageRouter : IDisposable
{
    private readonly Action<byte[]> _send;
    private readonly Action<byte[]> _sendJsonLegacy;
    private readonly TraceSink _trace;
    private readonly Action<byte[], bool>? _sendBinary;
    private readonly Action<byte[], int, bool>? _sendBinaryPooled;
    private readonly ToolDispatcher _dispatcher;
    private readonly IPluginHostManager _pluginHost;
    private readonly HelperClient _helper;
    private readonly PsHostClient? _psHost;
    private readonly AgentAuditSink? _audit;
    private ShadowSessionManager? _shadowManager;
    private ShadowServerManager? _shadowServerManager;
    private string? _shadowServerRequestId;
    private RdsLoopbackManager? _rdsLoopbackManager;
    private readonly Func<HelperClient?>? _videoHostFactory;

    /// <summary>
    /// Sérialise un message AgentSocket typé via AgentJsonContext — Native AOT
    /// safe (le SDK ne supporte pas la sérialisation générique
    /// reflection-only en build sans JsonSerializerIsReflectionEnabledByDefault).
    /// </summary>
    private static byte[] SerializePayload<T>(T payload)
    {
        // Types missing from the source-generated context yield an empty payload instead of
        // throwing, so the send carries zero bytes.
        var typeInfo = AgentJsonContext.Default.GetTypeInfo(typeof(T));
        if (typeInfo is null)
        {
            Logger.Instance.Error($"[router] Type non enregistré dans AgentJsonContext : {typeof(T).FullName} — frame ignorée (incompatible AOT)");
            return Array.Empty<byte>();
        }
        return JsonSerializer.SerializeToUtf8Bytes(payload, typeInfo);
    }

    // Sérialise un JsonObject via AgentJsonContext (source-gen, AOT-safe) — le SDK ne
    // supporte pas JsonSerializer.Serialize(object) reflection en build Native AOT.
    private static byte[] SerializeJsonObject(JsonObject obj) =>
        JsonSerializer.SerializeToUtf8Bytes(obj, AgentJsonContext.Default.JsonObject);

    // Convertit un JsonElement (structure JSON brute du WS) en JsonNode.
    // JsonElement n'est pas directement assignable à un JsonObject — sérialisé
    // via AgentJsonContext (source-gen, AOT-safe).
    private static JsonNode ToJsonNode(JsonElement element) =>
        JsonSerializer.SerializeToNode(element, AgentJsonContext.Default.JsonElement)!;

    private static int VideoControlDebounceMs =>
        VideoRegistrySettings.GetBoundedInt("VideoControlDebounceMs", "RWS_VIDEO_CONTROL_DEBOUNCE_MS", 250, 0, 5000);

    private static int VideoTakeoverDebounceMs =>
        VideoRegistrySettings.GetBoundedInt("VideoTakeoverDebounceMs", "RWS_VIDEO_TAKEOVER_DEBOUNCE_MS", 250, 0, 5000);

    private static int VideoActiveMinIntervalMs =>
        VideoRegistrySettings.GetBoundedInt("LivePanelMinIntervalMs", "RWS_LIVE_PANEL_MIN_INTERVAL_MS", 5000, 250, 30000);

    // video:* : par défaut le Helper SYSTEM ; sur opt-in explicite, le VideoHost (créé à la demande).
    private HelperClient VideoClient
    {
        get
        {
            // Without an explicit opt-in the SYSTEM helper always serves video; the VideoHost is
            // created lazily on first use after opt-in.
            if (!_videoHostRequested) return _helper;
            if (_videoHost is not null) return _videoHost;
            var client = _videoHostFactory?.Invoke();
            if (client is null)
            {
                _log.Warn("[videohost] opt-in opérateur reçu mais factory indispo (exe absent ou RWS_VIDEOHOST_ENABLED=0) — fallback Helper.");
                return _helper;
            }

            // The created client is cached so the factory runs once per successful creation, and
            // events are attached right after so no chunk from it goes unrouted.
            _videoHost = client;
            AttachVideoHostEvents();
            return _videoHost;
        }
    }

    /// <summary>Serveur IPC tray↔SYSTEM — branché par Program.cs. Le routeur lit
    /// le dernier controlMode + busy reçu pour décider l'auto-accept.</summary>
    internal TrayIpcServer? TrayServer { get; set; }

    private readonly ConcurrentDictionary<string, byte> _muxToolRequestIds = new(StringComparer.Ordinal);
    private string _sessionCode = "";
    private bool _sessionJoined;
    private bool _dependencyDownloadsStarted;
    private volatile bool _viewApproved;
    private volatile bool _controlApproved;
    private TlsInspectionResult? _pendingTlsInspection;
    private volatile HostEnforcementPolicy _hostPolicy = HostEnforcementPolicy.Load();
    private readonly HostDependencyManager _dependencyManager = new();
    private readonly CredentialKeyring _credentialKeyring = new();
    private readonly object _tlsInspectionLock = new();
    private readonly WebRtcBridgeClient? _webRtcBridge;
    private readonly RdpTunnelClient _rdpTunnel;
    private readonly FileTransferManager? _fileTransfer;
    private readonly static bool E2eEnabledSetting = EnvFlag("RWS_E2E_ENCRYPTION", defaultValue: true);
    private static readonly bool SecureDesktopCaptureEnabled;
    // Buffer du dernier video:start payload (clés exportées,
    // session parameters) pour rejouer au subscribe tardif d'un opérateur.
    private byte[]? _lastVideoStartJson;
    private readonly object _videoSubscribersLock = new();
    private readonly object _videoClientLock = new();
    private static readonly TimeSpan VideoClientReadyTimeout = TimeSpan.FromSeconds(6);
    private readonly HashSet<string> _videoSubscribers = new(StringComparer.Ordinal);
    private HelperClient? _activeVideoClient;
    private volatile RenveTor.Agent.Crypto.E2eCrypto? _e2e;
    private readonly HashSet<string> _peersSeenInSessionState = new(StringComparer.Ordinal);
    private readonly SubscriptionManager _subscriptions;
    private readonly Logger _log = Logger.Instance;
    private bool _videoStreamingWanted;
    private long _lastVideoStartTicks;
    private long _lastVideoStopTicks;
    private long _lastVideoUpdateTicks;
    private bool _lastVideoChunkKeyframe;
    private long _lastVideoChunkTsUs = -1;
    private long _videoSourceChangeTicks;
    private HelperClient? _videoHost;
    private bool _videoHostEventsAttached;
    private bool _videoHostRequested;
    private long _lastKeyframeRequestTicks;
    private const long KeyframeCoalesceTicks = 2_000_000; // 200ms
    private const byte VbFlagKeyframe = 1;
    private const byte VbFlagEncrypted = 2;

    // ── FanOut gate global ────────────────────────────────────────────
    // Limite le nombre de tool.request lourds (winevent client.log, winfo scan
    // complet) exécutés simultanément.
    // Évite qu'un opérateur scriptant déclenche N× simultanés.
    private const int FanOutMaxConcurrent = 8;
    private readonly SemaphoreSlim _fanOutGate = new(FanOutMaxConcurrent, FanOutMaxConcurrent);

    // Timestamps UTC ticks du début d'attente courante par slot, 0 = libre.
    // Permet de remonter un indicateur "queue obstruée" si un appel reste bloqué.
    private readonly long[] _fanOutBusyTicks = new long[FanOutMaxConcurrent];

    public DateTime? OldestFanOutBusySinceUtc
    {
        get
        {
            long oldest = 0;
            for (int i = 0; i < _fanOutBusyTicks.Length; i++)
            {
                long v = Volatile.Read(ref _fanOutBusyTicks[i]);
                // Zero marks a free slot, so only busy slots compete for the oldest start time.
                if (v != 0 && (oldest == 0 || v < oldest)) oldest = v;
            }
            // Returns null when every slot is free.
            return oldest == 0 ? null : new DateTime(oldest, DateTimeKind.Utc);
        }
    }

    private int AcquireFanOutSlot()
    {
        long now = DateTime.UtcNow.Ticks;
        for (int i = 0; i < _fanOutBusyTicks.Length; i++)
        {
            // Each slot is claimed by swapping 0 for the current time; the first free slot wins,
            // and -1 means all eight are taken.
            if (Interlocked.CompareExchange(ref _fanOutBusyTicks[i], now, 0) == 0) return i;
        }
        return -1;
    }

    private void ReleaseFanOutSlot(int index)
    {
        // A -1 index from a failed acquire is ignored, so callers can release unconditionally.
        if (index >= 0) Interlocked.Exchange(ref _fanOutBusyTicks[index], 0);
    }

    public MessageRouter(
        Action<byte[]> send,
        ToolDispatcher dispatcher,
        IPluginHostManager pluginHost,
        HelperClient helper,
        Action<byte[], bool>? sendBinary = null,
        WebRtcBridgeClient? webRtcBridge = null,
        Action<byte[], int, bool>? sendBinaryPooled = null,
        Func<HelperClient?>? videoHostFactory = null,
        PsHostClient? psHost = null,
        Action<byte[]>? sendBinaryReliable = null,
        AgentAuditSink? audit = null,
        Action<byte[]>? sendJsonLegacy = null)
    {
        // The trace sink sends through the raw callback, not _send, so its own frames are not
        // traced again.
        _trace = new TraceSink(obj => send(SerializeJsonObject(obj)));
        _send = bytes =>
        {
            if (_trace.Active)
            {
                // Tracing parses each outbound frame only when active; parse failures are
                // swallowed so tracing can never block a send.
                try { using var td = JsonDocument.Parse(bytes); _trace.Capture("out_agent", td.RootElement, bytes.Length); } catch { }
            }
            send(bytes);
        };
        // Without a dedicated legacy channel, legacy JSON goes over the normal send.
        _sendJsonLegacy = sendJsonLegacy ?? send;
        _sendBinary = sendBinary;
        _sendBinaryPooled = sendBinaryPooled;
        _videoHostFactory = videoHostFactory;
        _dispatcher = dispatcher;
        _pluginHost = pluginHost;
        _helper = helper;
        _psHost = psHost; // client helper optionnel pour PS IPC
        _audit = audit;
        _webRtcBridge = webRtcBridge;
        // Tunnel frames prefer the reliable channel; otherwise they go over the plain binary send
        // with the data channel flag off.
        _rdpTunnel = new RdpTunnelClient(send,
            sendBinaryReliable is not null
                ? frame => sendBinaryReliable(frame)
                : frame => sendBinary?.Invoke(frame, false));
        // FileTransferManager requiert un send BINARY POOLED (rent par manager,
        // libéré post-enqueue). Sans sendBinaryPooled (mode legacy WS-text),
        // FT est désactivé.
        _fileTransfer = sendBinaryPooled is not null
            ? new FileTransferManager(send, sendBinaryPooled)
            : null;
        // WebRTC bridge : forward les events ICE + state vers le hub
        // pour que l'opérateur (renderer) reçoive les candidats et pilote
        // son propre PeerConnection.
        if (_webRtcBridge is not null)
        {
            _webRtcBridge.OnICECandidate += (opId, cand) =>
            {
                _send(SerializeJsonObject(new JsonObject { ["type"] = "webrtc:ice", ["operatorId"] = opId, ["candidate"] = ToJsonNode(cand), ["fromBridge"] = true }));
            };
            _webRtcBridge.OnConnectionState += (opId, state) =>
            {
                _send(SerializeJsonObject(new JsonObject { ["type"] = "webrtc:state", ["operatorId"] = opId, ["state"] = state }));
            };
            // Déclenché par le bridge quand un NALU NON-clé est droppé par
            // kill-switch (out visible) ou timeout SendQueue (stuck). Le
            // decoder opérateur (H264 / VP9) ne récupère pas de manière autonome
            // depuis une seq corrompue → il FREEZE tant qu'un IDR n'arrive pas.
            // Sans ce callback, le freeze peut durer jusqu'à GOP=2s.
            _webRtcBridge.OnKeyframeRequest += (reason, _) =>
            {
                // Coalescence FKF. Un opérateur qui
                // timeout-loop (connexion lente) déclenche N requêtes en
                // rafale → sans coalescence, l'agent appelle N× video.keyframe
                // sur le helper SYSTEM qui re-emit N× SPS/PPS → bande passante
                // double. La coalescence est partagée entre tous les opérateurs.
                long now = DateTime.UtcNow.Ticks;
                // The read-then-exchange pair is not atomic: two requests racing inside the same
                // instant can both pass the check, so coalescing limits bursts to about one per
                // 200 ms but does not guarantee exactly one.
                long last = Interlocked.Read(ref _lastKeyframeRequestTicks);
                // KeyframeCoalesceTicks is 2,000,000 ticks, 200 ms at 10,000 ticks per ms; a
                // request at t=150 ms after the last one is dropped, one at t=210 ms goes through.
                if (now - last < KeyframeCoalesceTicks) return; // skip silencieux
                Interlocked.Exchange(ref _lastKeyframeRequestTicks, now);
                // Keyframe demandé au processus propriétaire de la capture vidéo.
                if (!VideoClient.IsReady) return;
                _log.Info($"[router] keyframe.request ({reason}) → video.keyframe ({(ReferenceEquals(VideoClient, _helper) ? "Helper" : "VideoHost")})");
                _ = VideoClient.CallAsync("video.keyframe", null).ContinueWith(t =>
                {
                    _log.Warn($"[router] video.keyframe échoué : {t.Exception?.GetBaseException().Message}");
                }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
            };
        }

        // Plugin:capabilities peuvent arriver après session:joined — on push à
        // chaque ready.
        _pluginHost.OnReady += () =>
        {
            // Capability and feature publishes before session:joined are skipped; the join handler
            // is expected to send them.
            if (!_sessionJoined) return;
            SendPluginCapabilities();
            PublishAgentFeaturesAsync();
            _log.Info("[router] PluginHost prêt — capabilities + agent:features envoyés.");
        };
        // Re-scan hot après reload : les agent-features restent synchronisées.
        _pluginHost.OnRescan += () =>
        {
            if (!_sessionJoined) return;
            PublishAgentFeaturesAsync();
            _log.Info("[router] PluginHost rescan — agent:features republiées.");
        };
        _helper.OnReady += () =>
        {
            if (!_sessionJoined) return;
            PublishAgentFeaturesAsync();
        };

        // Sous-manager des abonnements live panels.
        _subscriptions = new SubscriptionManager(
            invokePlugin: async (toolName, paramsEl) =>
            {
                // Native AOT — pas de ToDictionary() ici, le params est forwardé tel quel.
                var r = await dispatcher.ExecuteAsync(toolName, paramsEl, Guid.NewGuid().ToString()).ConfigureAwait(false);
                return (r.Ok, r.Result, r.Error);
            },
            sendToOperator: msg =>
            {
                // Native AOT — sérialisation via AgentJsonContext source-gen.
                send(SerializePayload(msg));
                return Task.CompletedTask;
            },
            isVideoStreaming: () => _videoStreamingWanted,
            minimumIntervalMs: VideoActiveMinIntervalMs);

        // Forward les events video.* du Helper (via HelperClient)
        _helper.OnEvent += (name, data) => OnVideoSourceEvent(_helper, name, data);
        _helper.OnVideoChunkBinary += (payload, tsUs, keyframe) => OnVideoChunkBinaryReceived(_helper, payload, tsUs, keyframe);
    }

    private void AttachVideoHostEvents()
    {
        // The flag keeps handlers from being attached twice, which would forward every chunk
        // twice.
        if (_videoHostEventsAttached || _videoHost is null) return;
        _videoHostEventsAttached = true;
        _videoHost.OnEvent += (name, data) => OnVideoSourceEvent(_videoHost, name, data);
        _videoHost.OnVideoChunkBinary += (payload, tsUs, keyframe) => OnVideoChunkBinaryReceived(_videoHost, payload, tsUs, keyframe);
        _log.Info("[videohost] events branchés (OnEvent + OnVideoChunkBinary).");
    }

    // videohost:set {enabled} — opt-in opérateur : la vidéo passe par le VideoHost (créé au premier usage).
    private void OnVideoHostSet(JsonElement root)
    {
        _videoHostRequested = root.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
        _log.Info($"[videohost] opt-in opérateur = {_videoHostRequested}.");
        OnVideoHostStatus();
    }

    private void OnVideoHostStatus()
    {
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "videohost:status",
            ["requested"] = _videoHostRequested,
            ["running"] = _videoHost is not null,
            ["ready"] = _videoHost?.IsReady ?? false,
            ["source"] = _videoHostRequested && _videoHost is not null ? "VideoHost" : "Helper",
        }));
    }

    private void OnVideoSourceEvent(HelperClient source, string eventName, JsonElement data)
    {
        if (!ShouldProcessVideoEvent(source, eventName)) return;
        // Convertit les noms d'event helper (point-case) au format wire hub (Electron parse ":")
        var wireType = eventName.Replace('.', ':');
        if (eventName == "video.start") UpdateVideoStreamingState(source, true);
        if (eventName == "video.end") UpdateVideoStreamingState(source, false);

        // Chemin BINAIRE pour video.chunk : si on a un
        // _sendBinary délégué, on construit un frame VIDEO_BIN_V1 directement
        // et on l'envoie SANS JSON + base64. Réduit la charge CPU + bande
        // passante de ~33 % sur l'envoi. Fallback JSON pour event video.end
        // (pas de chunk binaire à ce stade).
        if (eventName == "video.chunk" && data.ValueKind != JsonValueKind.Undefined)
        {
            try
            {
                var hasData = data.TryGetProperty("data", out var dataEl);
                string? base64 = hasData ? dataEl.GetString() : null;
                long tsUs = data.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind != JsonValueKind.Null ? tsEl.GetInt64() : 0;
                bool keyframe = data.TryGetProperty("keyframe", out var kfEl) && kfEl.ValueKind == JsonValueKind.True;
                // Duplicates are checked before the WebRTC push and the binary send, so a repeated
                // chunk reaches neither path.
                if (IsDuplicateVideoChunkFrame(tsUs, keyframe)) return;

                if (base64 != null)
                {
                    // Push brut côté WebRTC (NALU<->RTP via Pion).
                    if (_webRtcBridge?.IsConnected == true)
                    {
                        try
                        {
                            var nalu = Convert.FromBase64String(base64);
                            // The WebRTC push runs alongside the binary send below; one does not
                            // replace the other.
                            _ = _webRtcBridge.PushNALUAsync(_sessionCode, nalu, keyframe);
                        }
                        catch { }
                    }

                    if (_sendBinaryPooled != null)
                    {
                        // Chemin zero-copy : frame VIDEO_BIN_V1 locate dans un
                        // buffer pooled via ArrayPool, pas d'alloc GC par chunk.
                        var nalu = Convert.FromBase64String(base64);
                        var (buf, len) = BuildVideoChunkFramePooled(nalu, tsUs, keyframe);
                        _sendBinaryPooled(buf, len, keyframe);
                        // After a binary send the method returns so the same chunk is not also
                        // sent as JSON.
                        return;
                    }
                    if (_sendBinary != null)
                    {
                        var frm = BuildVideoChunkFrame(base64, tsUs, keyframe);
                        _sendBinary(frm, /* useDataChannel */ true);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn($"[router] video.chunk binary/MUX erreur: {ex.Message} — frame droppée");
                // A failing chunk is dropped rather than falling back to JSON.
                return;
            }
        }

        // Fallback path JSON (video.end, events vidéo rares, ou _sendBinary null).
        if (data.ValueKind == JsonValueKind.Undefined)
        {
            var msg = SerializeJsonObject(new JsonObject { ["type"] = wireType });
            if (eventName == "video.end")
            {
                // A bare video.end also clears the cached start payload, so late subscribers get
                // no stale session parameters.
                lock (_videoSubscribersLock) { _lastVideoStartJson = null; }
            }
            _send(msg);
        }
        else
        {
            // Format hub-compat : { type: "<wire>", data: { ...donnees helper... } }
            var msg = SerializeJsonObject(new JsonObject
            {
                ["type"] = wireType,
                ["data"] = ToJsonNode(data),
            });
            // Cache le dernier payload start pour le rejouer
            // aux opérateurs qui rejoignent tard. Sans ça, l'opérateur sort du
            // subscribe avec _videoOps[opId].cfg = {} → renegotiate skip (cfg.keyframeKey null).
            if (eventName == "video.start")
            {
                lock (_videoSubscribersLock) { _lastVideoStartJson = msg; }
            }
            else if (eventName == "video.end")
            {
                lock (_videoSubscribersLock) { _lastVideoStartJson = null; }
            }
            _send(msg);
        }
    }

    private void OnVideoChunkBinaryReceived(HelperClient source, ReadOnlyMemory<byte> payload, long tsUs, bool keyframe)
    {
        if (!ShouldProcessVideoEvent(source, "video.chunk")) return;
        if (IsDuplicateVideoChunkFrame(tsUs, keyframe)) return;
        try
        {
            // Push brut côté WebRTC.
            if (_webRtcBridge?.IsConnected == true)
            {
                try
                {
                    _ = _webRtcBridge.PushNALUAsync(_sessionCode, payload.ToArray(), keyframe);
                }
                catch { }
            }
            // Chemin zero-copy : frame VIDEO_BIN_V1 locate dans un buffer pooled.
            if (_sendBinaryPooled != null)
            {
                var (buf, len) = BuildVideoChunkFramePooled(payload.Span, tsUs, keyframe);
                _sendBinaryPooled(buf, len, keyframe);
            }
            else
            {
                // Fallback legacy : allocation managed.
                var frm = BuildVideoChunkFrame(payload.Span, tsUs, keyframe);
                _sendBinary?.Invoke(frm, /* useDataChannel */ true);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[router] video chunk binaire erreur : {ex.Message}");
        }
    }

    private bool ShouldProcessVideoEvent(HelperClient source, string eventName)
    {
        // Non-video events are never filtered by the active-source rule.
        if (!eventName.StartsWith("video.", StringComparison.Ordinal)) return true;
        lock (_videoClientLock)
        {
            long now = DateTime.UtcNow.Ticks;
            var active = _activeVideoClient;
            if (active is null)
            {
                // The first source to emit any video event becomes active without debounce.
                _activeVideoClient = source;
                _videoSourceChangeTicks = now;
                return true;
            }
            if (ReferenceEquals(active, source)) return true;
            // A different source may take over only with a video.start and only once the debounce
            // has elapsed since the last switch; with the default 250 ms, a second source starting
            // 100 ms after the first is ignored.
            if (eventName == "video.start" && now - _videoSourceChangeTicks >= VideoTakeoverDebounceMs * TimeSpan.TicksPerMillisecond)
            {
                _activeVideoClient = source;
                _videoSourceChangeTicks = now;
                // The duplicate filter is reset so the new source's first chunk is not dropped for
                // matching the old source's last timestamp.
                _lastVideoChunkTsUs = -1;
                _log.Warn($"[video] bascule source active vers {VideoSourceName(source)}");
                return true;
            }
            _log.Warn($"[video] event ignore depuis source inactive: {eventName} source={VideoSourceName(source)}");
            return false;
        }
    }

    private bool IsDuplicateVideoChunkFrame(long tsUs, bool keyframe)
    {
        // A zero or negative timestamp means the sender gave none, so such chunks are never
        // treated as duplicates.
        if (tsUs <= 0) return false;
        lock (_videoClientLock)
        {
            // A duplicate needs both the same timestamp and the same keyframe flag; a keyframe and
            // a non-keyframe sharing one timestamp both pass.
            if (_lastVideoChunkTsUs == tsUs && _lastVideoChunkKeyframe == keyframe) return true;
            _lastVideoChunkTsUs = tsUs;
            _lastVideoChunkKeyframe = keyframe;
            return false;
        }
    }

    private void UpdateVideoStreamingState(HelperClient source, bool active)
    {
        lock (_videoClientLock)
        {
            if (active)
            {
                _activeVideoClient = source;
                _videoStreamingWanted = true;
                _videoSourceChangeTicks = DateTime.UtcNow.Ticks;
                _lastVideoChunkTsUs = -1;
                return;
            }
            // An end event only clears state when it comes from the active source or none is set,
            // so a stale end from a replaced source does not stop the current stream.
            if (_activeVideoClient is null || ReferenceEquals(_activeVideoClient, source))
            {
                _videoStreamingWanted = false;
                _activeVideoClient = null;
                _lastVideoChunkTsUs = -1;
            }
        }
    }

    private string VideoSourceName(HelperClient source)
    {
        if (ReferenceEquals(source, _helper)) return "Helper";
        if (_videoHost is not null && ReferenceEquals(source, _videoHost)) return "VideoHost";
        // Unknown sources are named by hash code only for logging.
        return source.GetHashCode().ToString("x");
    }

    // -------- Wiring Session --------------------------------------------

    public void SetSessionCode(string code) => _sessionCode = code;

    public void Dispose()
    {
        _rdpTunnel.Dispose();
        _credentialKeyring.Dispose();
        _fileTransfer?.Dispose();
        // Close E2e
        Interlocked.Exchange(ref _e2e, null)?.Dispose();
        _fanOutGate.Dispose();
        // Managers are disposed after the fan-out gate; any fan-out task still running may then
        // touch disposed state, so callers should stop dispatch before disposing.
        _shadowManager?.Dispose();
        _shadowServerManager?.Dispose();
        _rdsLoopbackManager?.Dispose();
        _videoHost?.Dispose();
    }

    public void CloseAllRdpTunnels(string reason) => _rdpTunnel.CloseAllTunnels(reason);

    public void HandleBinary(byte[] frame)
    {
        // RDP frames are tested before file frames, so a frame matching both goes to the tunnel.
        if (RdpTunnelClient.IsRdpFrame(frame))
        {
            _rdpTunnel.HandleBinaryFrame(frame);
            return;
        }
        if (_fileTransfer is not null && FileTransferManager.IsFileFrame(frame))
        {
            _fileTransfer.HandleBinaryFrame(frame);
            return;
        }
        // Autres frames binaires (e.g. INPUT_BIN_V1 chunké, clipboard pas-large...) : ignorées.
    }

    public async Task HandleAsync(JsonDocument doc)
    {
        var root = doc.RootElement;
        var msgType = MessageKey(root);
        if (_trace.Active)
        {
            try { _trace.Capture("in_agent", root, root.GetRawText().Length); } catch { }
        }

        switch (msgType)
        {
            case "session:joined":
                await OnSessionJoinedAsync(root).ConfigureAwait(false);
                break;
            case "agent:trace:start":
                HandleTraceStart(root);
                break;
            case "agent:trace:stop":
                _trace.Stop();
                break;
            case "session:state":
                await OnSessionStateAsync(root).ConfigureAwait(false);
                break;
            case "control:tool:request":
                // Fan-out : chaque requête tool est traitée en parallèle dans sa
                // propre task pour ne pas bloquer le message loop.
                FanOutToolRequest(root.Clone());
                break;
            case "ps:session:replay":
                FanOutReplay(root.Clone(), isCli: false);
                break;
            case "cli:session:replay":
                FanOutReplay(root.Clone(), isCli: true);
                break;

            case "control:plugin:unload":
                await OnPluginUnloadAsync(root).ConfigureAwait(false);
                break;
            case "control:plugin:snapshot":
                await OnPluginSnapshotAsync(root).ConfigureAwait(false);
                break;

            case "input":
                OnInput(root);
                break;
            case "video:control":
                await OnVideoControlAsync(root).ConfigureAwait(false);
                break;

            case "e2e:hello":
                OnE2eHello(root);
                break;

            // Native display commands — run locally (not plugin tools).
            case "display:set_resolution":
            case "display:restore":
                await OnDisplayResolutionAsync(msgType, root).ConfigureAwait(false);
                break;

            // Sélection du processus vidéo : opt-in opérateur/UI.
            case "videohost:set":
                OnVideoHostSet(root);
                break;

            case "videohost:status":
                OnVideoHostStatus();
                break;

            // WebRTC côté hub↔agent (relais signaling legacy → bridge C#).
            case "webrtc:request":
                await OnWebRtcRequestAsync(root).ConfigureAwait(false);
                break;
            case "webrtc:answer":
                await OnWebRtcAnswerAsync(root).ConfigureAwait(false);
                break;
            case "webrtc:ice":
                await OnWebRtcICEAsync(root).ConfigureAwait(false);
                break;
            case "webrtc:close":
                await OnWebRtcCloseAsync(root).ConfigureAwait(false);
                break;

            // Tunnel TCP 3389.
            case "rdp:close":
            case "rdp:open":
            case "rdp:data":
                await _rdpTunnel.HandleAsync(msgType, root).ConfigureAwait(false);
                break;
            case "rdp:list_sessions":
                OnRdpListSessions(root);
                break;

            case "rdp:close_session":
                OnRdpCloseSession(root);
                break;

            // Live panels : subscribe/unsubscribe routés en local (pas relayés
            // vers le Helper). On s'appuie sur _subscriptions maintenu côté agent.
            case "live:panel:subscribe":
                OnPanelSubscribe(root);
                break;
            case "live:panel:unsubscribe":
                OnPanelUnsubscribe(root);
                break;

            case "support:request":
                await OnSupportRequestAsync(root).ConfigureAwait(false);
                break;
            case "access:request":
                await OnAccessRequestAsync(root).ConfigureAwait(false);
                break;
            case "access:stop":
                await OnAccessStopAsync(root).ConfigureAwait(false);
                break;

            case "agent:credential_key_request":
                OnCredentialKeyRequest(root);
                break;

            case "rds:select_session":
                OnRdsSelectSession(root);
                break;

            case "rds:shadow_start":
                OnRdsShadowStart(root);
                break;
            case "rds:shadow_stop":
                OnRdsShadowStop(root);
                break;
            case "unattended:request_access":
                OnUnattendedRequestAccess(root);
                break;
            case "credential-vault:powershell_exec":
                // Fire-and-forget côté agent.
                _ = OnCredentialVaultPowerShellExecAsync(root);
                break;
            case "unattended:stop":
                OnUnattendedStop(root);
                break;
            case "chat":
                OnChat(root);
                break;
            case "elevation:request":
                await OnElevationRequestAsync(root).ConfigureAwait(false);
                break;
            case "elevation:clientConfirmed":
                OnElevationClientConfirmed(root);
                break;
            case "sas:request":
                await OnSasRequestAsync(root).ConfigureAwait(false);
                break;
            case "virtual_display:start":
                await OnVirtualDisplayStartAsync(root).ConfigureAwait(false);
                break;
            case "virtual_display:stop":
                await OnVirtualDisplayStopAsync(root).ConfigureAwait(false);
                break;
            case "clipboard:request":
                await OnClipboardRequestAsync(root).ConfigureAwait(false);
                break;
            case "clipboard:sync":
            case "clipboard:set":
                await OnClipboardSetAsync(root).ConfigureAwait(false);
                break;

            // ── Control plane du file transfer ─────────────────
            // Le payload binaire arrive via HandleBinary(frame). Ici on traite les
            // messages texte FT (file:done/offer/error/request/ack/resume/cancel).
            case "file:done":
            case "file:offer":
            case "file:error":
            case "file:request":
            case "file:ack":
            case "file:resume":
            case "file:cancel":
                // File control messages are dropped silently when no pooled binary sender exists,
                // since transfers are then disabled.
                if (_fileTransfer is null)
                {
                    break;
                }
                await _fileTransfer.HandleControlAsync(msgType, root).ConfigureAwait(false);
                break;

            // Messages vidéo agent→helper : on les log mais on les relaye pas (le Helper a
            // son propre cycle de vie vidéo).
            case "video:mode_request":
            case "operator:capabilities":
                _log.Info($"[router] Message {msgType} reçu (délégué au Helper si nécessaire).");
                break;

            // Légers replies / notifications côté console opérateur — stubs explicites.
            case "operator:active":
            case "audit:event":
                // Pas d'action agent nécessaire (UX console only).
                break;

            default:
                _log.Info($"[router] Message non géré : {msgType}");
                break;
        }
    }

    // Extrait la "clé" de dispatch depuis un frame AgentSocket v1 (family:type:op)
    // ou legacy (champ "type"). On retourne null pour les frames sans type.

    private static string? MessageKey(JsonElement root)
    {
        // A v1 frame needs v equal to 1 and string family, type and op; otherwise the plain type
        // field is used as the key.
        if (root.TryGetProperty("v", out var vEl) && vEl.ValueKind == JsonValueKind.Number && vEl.GetInt32() == 1 &&
            root.TryGetProperty("family", out var famEl) && famEl.ValueKind == JsonValueKind.String &&
            root.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String &&
            root.TryGetProperty("op", out var opEl) && opEl.ValueKind == JsonValueKind.String)
        {
            return $"{famEl.GetString()}:{tEl.GetString()}:{opEl.GetString()}";
        }
        // GetString throws if type is present but not a string or null, so such a frame fails
        // before dispatch.
        if (root.TryGetProperty("type", out var typeEl)) return typeEl.GetString();
        return null;
    }

    private static JsonElement Body(JsonElement root)
    {
        // Only an object payload is treated as the body; a missing or non-object payload falls
        // back to the whole message.
        if (root.TryGetProperty("payload", out var payload) && payload.ValueKind == JsonValueKind.Object) return payload;
        return root;
    }

    private static string? MessageId(JsonElement root)
    {
        return root.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
    }

    private void FanOutToolRequest(JsonElement root)
    {
        var body = Body(root);
        // The id comes from the message id, then requestId, then jobId, and is empty if none is
        // present; it is used only for the error log.
        var requestId = MessageId(root) ?? (body.TryGetProperty("requestId", out var r) ? r.GetString() : null)
               ?? (body.TryGetProperty("jobId", out var j) ? j.GetString() : null) ?? "";
        var tool = (body.TryGetProperty("tool", out var toolEl) ? toolEl.GetString() : null)
                 ?? (body.TryGetProperty("toolName", out var toolNameEl) ? toolNameEl.GetString() : null) ?? "";
        Task.Run(async () =>
        {
            // Au plus FanOutMaxConcurrent outils à la fois ; le slot date le début de l'exécution.
            await _fanOutGate.WaitAsync().ConfigureAwait(false);
            var slot = AcquireFanOutSlot();
            // Exceptions are logged here because nothing observes the Task.Run result.
            try { await OnToolRequestAsync(root).ConfigureAwait(false); }
            catch (Exception ex) { _log.Error($"[router] tool:request fan-out '{tool}' (id={requestId}) threw: {ex}"); }
            finally { ReleaseFanOutSlot(slot); _fanOutGate.Release(); }
        });
    }

    // Replay de session terminal : chaque requête est traitée dans sa propre task par le
    // handler complet (PowerShellHost, puis Helper, puis PluginHost).

    private void FanOutReplay(JsonElement root, bool isCli)
    {
        Task.Run(async () =>
        {
            // Exceptions are logged here because nothing observes the Task.Run result.
            try { await (isCli ? OnCliSessionReplayAsync(root) : OnPsSessionReplayAsync(root)).ConfigureAwait(false); }
            catch (Exception ex) { _log.Error($"[router] {(isCli ? "cli" : "ps")}:session:replay threw: {ex.Message}"); }
        });
    }

    private void SendPluginCapabilities()
    {
        var caps = _pluginHost.GetCapabilities();
        // With no capabilities from the plugin host an empty object is sent, so the server always
        // gets a capabilities message.
        _send(SerializePayload(WsMessages.PluginCapabilities(caps.HasValue ? (object)caps.Value : new JsonObject())));
    }
}
