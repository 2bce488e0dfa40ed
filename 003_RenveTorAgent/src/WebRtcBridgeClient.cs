using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>Serveur ICE (STUN/TURN) passé au bridge, tel que lu sur <c>/turn/credential</c>.</summary>
public sealed record IceServerConfig(string[] Urls, string Username, string Credential);

/// <summary>
/// Client du bridge WebRTC (processus compagnon) : requêtes <see cref="BridgeRequest"/> sur son
/// entrée standard, réponses sous <c>helperReply_</c> (<see cref="HelperReply"/> /
/// <see cref="HelperReplyError"/>) ; les autres lignes sont ses événements
/// (<c>webrtc:ice</c>, <c>webrtc:state</c>, <c>keyframe:request</c>).
/// </summary>
public sealed class WebRtcBridgeClient : IDisposable
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);

    private readonly string _exePath;
    private readonly AgentAuditSink? _audit;
    private readonly Logger _log = Logger.Instance;
    private Process? _process;
    private JsonLineChannel? _channel;
    private int _nextId;

    public event Action<string, JsonElement>? OnICECandidate;
    public event Action<string, string>? OnConnectionState;
    public event Action<string, object?>? OnKeyframeRequest;

    public WebRtcBridgeClient(string exePath, AgentAuditSink? audit = null)
    {
        _exePath = exePath;
        _audit = audit;
    }

    public bool IsConnected => _channel?.IsOpen == true;

    public void Start()
    {
        try
        {
            _process = JsonLineChannel.StartProcess(_exePath);
            _audit?.ChildProcess("webrtc-bridge", _process);
            _channel = JsonLineChannel.ForProcess("webrtc-bridge", _process, replyProperty: "helperReply_");
            _channel.OnMessage += OnBridgeMessage;
            _channel.OnClosed += () => _log.Warn("[webrtc] bridge fermé.");
            _channel.Start();
            _log.Info($"[webrtc] bridge lancé pid={_process.Id}");
        }
        catch (Exception ex)
        {
            _log.Warn($"[webrtc] lancement du bridge échoué ({_exePath}) : {ex.Message}");
        }
    }

    private void OnBridgeMessage(JsonElement msg)
    {
        var type = msg.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        switch (type)
        {
            case "webrtc:ice":
                var ice = msg.Deserialize(AgentJsonContext.Default.WebrtcIcePayload)!;
                OnICECandidate?.Invoke(ice.OperatorId, ice.Candidate);
                break;
            case "webrtc:state":
                var state = msg.Deserialize(AgentJsonContext.Default.WebrtcStatePayload)!;
                OnConnectionState?.Invoke(state.OperatorId, state.State);
                break;
            case "keyframe:request":
                OnKeyframeRequest?.Invoke(msg.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "",
                    msg.TryGetProperty("operatorId", out var o) ? o.GetString() : null);
                break;
        }
    }

    private async Task<JsonElement> CallAsync(string method, JsonNode @params, CancellationToken ct = default)
    {
        var channel = _channel ?? throw new InvalidOperationException("bridge_not_started");
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new BridgeRequest(id, method, @params), AgentJsonContext.Default.BridgeRequest);
        return await channel.CallAsync(id, bytes, CallTimeout, ct).ConfigureAwait(false);
    }

    /// <summary>NALU poussé sans réponse attendue (le flux vidéo ne doit pas attendre le bridge).</summary>
    public Task PushNALUAsync(string sessionCode, byte[] nalu, bool keyframe)
    {
        var channel = _channel ?? throw new InvalidOperationException("bridge_not_started");
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        var request = new BridgeRequest(id, "pushNALU", new JsonObject
        {
            ["sessionCode"] = sessionCode,
            ["keyframe"] = keyframe,
            ["data"] = Convert.ToBase64String(nalu),
        });
        return channel.PostAsync(JsonSerializer.SerializeToUtf8Bytes(request, AgentJsonContext.Default.BridgeRequest));
    }

    /// <summary>Crée le peer de l'opérateur et renvoie l'offre SDP du bridge.</summary>
    public async Task<string> CreatePeerAsync(string operatorId, string sessionCode)
    {
        var res = await CallAsync("createPeer", new JsonObject { ["operatorId"] = operatorId, ["sessionCode"] = sessionCode }).ConfigureAwait(false);
        return res.GetProperty("sdp").GetString() ?? "";
    }

    public Task SetAnswerAsync(string operatorId, string sdp)
        => CallAsync("setAnswer", new JsonObject { ["operatorId"] = operatorId, ["sdp"] = sdp });

    public Task AddICECandidateAsync(string operatorId, JsonElement candidate)
        => CallAsync("addICECandidate", new JsonObject
        {
            ["operatorId"] = operatorId,
            ["candidate"] = JsonSerializer.SerializeToNode(candidate, AgentJsonContext.Default.JsonElement),
        });

    public Task DestroyPeerAsync(string operatorId)
        => CallAsync("destroyPeer", new JsonObject { ["operatorId"] = operatorId });

    public Task ConfigureTurnAsync(IReadOnlyList<IceServerConfig> iceServers, CancellationToken ct)
    {
        var servers = new JsonArray();
        foreach (var s in iceServers)
        {
            servers.Add(new JsonObject
            {
                ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode?)u).ToArray()),
                ["username"] = s.Username,
                ["credential"] = s.Credential,
            });
        }
        return CallAsync("configureTurn", new JsonObject { ["iceServers"] = servers }, ct);
    }

    public void Dispose()
    {
        _channel?.Dispose();
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch { }
        _process?.Dispose();
    }
}
