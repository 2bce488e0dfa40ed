using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Client du processus Helper (capture du bureau, injection d'entrées, presse-papiers,
/// consentement local) : un objet JSON par ligne sur stdin/stdout (<see cref="JsonLineChannel"/>).
/// Requête <c>{id, method, params}</c> ↔ réponse <c>{id, result|error}</c> ; entrée
/// <c>{method:"input", params}</c> sans réponse ; événement <c>{event, data}</c>
/// (<c>ready</c> → <see cref="OnReady"/>) ; chunk vidéo binaire <c>{chunk: base64, ts, keyframe}</c>
/// → <see cref="OnVideoChunkBinary"/>. Chemin vide : Helper non lancé, jamais prêt.
/// </summary>
public sealed class HelperClient : IDisposable
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);
    private readonly Logger _log = Logger.Instance;
    private readonly string _exePath;
    private readonly object _lock = new();
    private readonly AgentAuditSink? _audit;
    private readonly string _kind;
    // Un Helper qui meurt seul est relancé, dans la même session, au plus 5 fois par 5 minutes.
    private readonly ChildRestartBudget _restartBudget;
    private Process? _process;
    private JsonLineChannel? _channel;
    private TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private uint? _sessionId;
    private volatile bool _systemFallback;
    private long _nextId;
    private bool _disposed;

    /// <summary><paramref name="kind"/> nomme le processus dans l'audit (<c>helper</c>, <c>videohost</c>).</summary>
    public HelperClient(string helperExePath, AgentAuditSink? audit = null, string kind = "helper")
    {
        _exePath = helperExePath ?? "";
        _audit = audit;
        _kind = kind;
        _restartBudget = new(kind, 5, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(2));
    }

    public bool IsReady => _ready.Task.IsCompleted && _channel?.IsOpen == true;
    /// <summary>Le Helper n'a pas pu être lancé dans la session demandée et tourne sans session cible.</summary>
    public bool IsSystemFallback => _systemFallback;
    public uint ActiveSessionId => _sessionId ?? 0;

    public event Action? OnReady;
    public event Action<string, JsonElement>? OnEvent;
    public event Action<ReadOnlyMemory<byte>, long, bool>? OnVideoChunkBinary;
    /// <summary>Le Helper s'est terminé sans qu'on l'arrête (avant sa relance éventuelle).</summary>
    public event Action? OnExited;

    public void Start()
    {
        lock (_lock) Launch(_sessionId);
    }

    /// <summary>
    /// Relance le Helper dans <paramref name="sessionId"/> (passée au processus par
    /// <c>--session</c>) ; en cas d'échec, repli sur un Helper sans session cible.
    /// </summary>
    public bool RestartInSession(uint sessionId)
    {
        if (_exePath.Length == 0) return false;
        lock (_lock)
        {
            Stop();
            if (Launch(sessionId))
            {
                _sessionId = sessionId;
                _systemFallback = false;
                return true;
            }
            _sessionId = null;
            _systemFallback = Launch(null);
            return false;
        }
    }

    public async Task<JsonElement> CallAsync(string method, JsonObject? @params = null)
    {
        var channel = _channel;
        if (channel is null || !IsReady) throw new InvalidOperationException("helper_not_ready");
        var id = Interlocked.Increment(ref _nextId).ToString();
        var json = JsonSerializer.SerializeToUtf8Bytes(new RpcRequest(id, method, @params), AgentJsonContext.Default.RpcRequest);
        // Une demande de consentement reste ouverte le temps que l'utilisateur réponde.
        var timeout = @params?["timeoutSeconds"] is JsonValue t && t.TryGetValue<int>(out var s)
            ? TimeSpan.FromSeconds(s + 15) : CallTimeout;
        return await channel.CallAsync(id, json, timeout > CallTimeout ? timeout : CallTimeout).ConfigureAwait(false);
    }

    /// <summary>Transmet un <c>video:control</c> au Helper (<c>video.control</c>) ; vrai si le Helper répond ok.</summary>
    public async Task<bool> VideoControlAsync(JsonElement msg)
    {
        try
        {
            var res = await CallAsync("video.control", JsonSerializer.SerializeToNode(msg, AgentJsonContext.Default.JsonElement) as JsonObject).ConfigureAwait(false);
            return res.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            _log.Warn($"[helper] video.control échoué : {ex.Message}");
            return false;
        }
    }

    public async Task<bool> WaitUntilReadyAsync(TimeSpan timeout)
    {
        if (_exePath.Length == 0) return false;
        try
        {
            await _ready.Task.WaitAsync(timeout).ConfigureAwait(false);
            return IsReady;
        }
        catch (TimeoutException) { return false; }
    }

    public void PostInput(JsonElement input)
    {
        var channel = _channel;
        if (channel is null || !IsReady) return;
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new InputRequest("input", JsonSerializer.SerializeToNode(input, AgentJsonContext.Default.JsonElement)!),
            AgentJsonContext.Default.InputRequest);
        _ = channel.PostAsync(json).ContinueWith(t => _log.Warn($"[helper] input non transmis : {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private bool Launch(uint? sessionId)
    {
        if (_exePath.Length == 0 || _disposed) return false;
        try
        {
            var process = sessionId is { } sid
                ? JsonLineChannel.StartProcess(_exePath, "--session", sid.ToString())
                : JsonLineChannel.StartProcess(_exePath);
            var channel = JsonLineChannel.ForProcess("helper", process);
            channel.OnMessage += OnMessage;
            channel.OnClosed += () => OnChannelClosed(channel);
            _process = process;
            _channel = channel;
            _audit?.ChildProcess(_kind, process);
            channel.Start();
            _log.Info($"[helper] lancé pid={process.Id} session={(sessionId?.ToString() ?? "-")}");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"[helper] lancement de {_exePath} échoué : {ex.Message}");
            return false;
        }
    }

    private void Stop()
    {
        var process = _process;
        var channel = _channel;
        _process = null;
        _channel = null;
        // Un ready déjà reçu appartient à l'ancien processus ; une attente en cours vaut pour le suivant.
        if (_ready.Task.IsCompleted) _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        channel?.Dispose();
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            process.WaitForExit(2000);
        }
        catch (Exception ex) { _log.Warn($"[helper] arrêt : {ex.Message}"); }
        process.Dispose();
    }

    private void OnChannelClosed(JsonLineChannel channel)
    {
        uint? session;
        lock (_lock)
        {
            // Arrêt voulu (relance, Dispose) : le canal n'est déjà plus le canal courant.
            if (_disposed || !ReferenceEquals(channel, _channel)) return;
            Stop();
            session = _sessionId;
        }
        OnExited?.Invoke();
        var decision = _restartBudget.Consume(DateTime.UtcNow);
        if (!decision.Allowed)
        {
            _audit?.ChildAbandoned(_kind, decision);
            _log.Warn($"[helper] terminé ; relance abandonnée ({decision.Attempt}/{decision.MaxAttempts}, {decision.Reason}).");
            return;
        }
        _audit?.ChildRestart(_kind, decision);
        _log.Warn($"[helper] terminé ; relance {decision.Attempt}/{decision.MaxAttempts} dans {decision.Delay.TotalSeconds:0}s.");
        _ = Task.Delay(decision.Delay).ContinueWith(_ =>
        {
            lock (_lock) { if (_channel is null) Launch(session); }
        }, TaskScheduler.Default);
    }

    private void OnMessage(JsonElement msg)
    {
        if (msg.TryGetProperty("chunk", out var chunk) && chunk.ValueKind == JsonValueKind.String)
        {
            long ts = msg.TryGetProperty("ts", out var tsEl) && tsEl.ValueKind == JsonValueKind.Number ? tsEl.GetInt64() : 0;
            bool keyframe = msg.TryGetProperty("keyframe", out var kf) && kf.ValueKind == JsonValueKind.True;
            OnVideoChunkBinary?.Invoke(chunk.GetBytesFromBase64(), ts, keyframe);
            return;
        }
        if (!msg.TryGetProperty("event", out var ev) || ev.ValueKind != JsonValueKind.String) return;
        var name = ev.GetString()!;
        if (name == "ready")
        {
            _ready.TrySetResult();
            _log.Info("[helper] prêt.");
            OnReady?.Invoke();
            return;
        }
        OnEvent?.Invoke(name, msg.TryGetProperty("data", out var data) ? data : default);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            Stop();
        }
    }
}
