using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>
/// Client du process plugin-host : lancé avec le répertoire des plugins, un objet JSON par ligne
/// sur stdin/stdout. Les capabilities viennent des manifests (<see cref="PluginManifestScanner"/>),
/// sans attendre le host. Lignes reçues du host :
/// <c>{"method":"ready","params":{"methods":[..],"loaded":[..]}}</c>, <c>{"method":"rescan"}</c>,
/// <c>{"relay":{enveloppe}}</c> (transmise au relais), <c>{"id","method","params"}</c> (appel du
/// helper partagé, réponse <see cref="RpcResponse"/>). Un host qui meurt est relancé dans les
/// limites de <see cref="ChildRestartBudget"/>.
/// </summary>
public sealed class PluginHostClient : IPluginHostManager
{
    private static readonly TimeSpan InvokeTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MethodTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonElement NoParams = JsonDocument.Parse("{}").RootElement.Clone();

    private readonly string _pluginHostExePath;
    private readonly string _pluginsDir;
    private readonly Action<byte[]> _onRelayMessage;
    private readonly HelperClient? _sharedHelper;
    private readonly ChildRestartBudget _restartBudget = new("pluginhost", 3, TimeSpan.FromMinutes(5), TimeSpan.FromSeconds(2));
    private readonly ConcurrentDictionary<string, string> _inFlight = new(StringComparer.Ordinal);
    private readonly Logger _log = Logger.Instance;

    private volatile PluginManifestScanner _manifests;
    private volatile Process? _process;
    private volatile JsonLineChannel? _channel;
    private volatile bool _ready;
    private volatile bool _disposed;
    private volatile IReadOnlySet<string> _methods = new HashSet<string>();
    private volatile IReadOnlyList<string> _loaded = Array.Empty<string>();
    private volatile IReadOnlyList<string> _crashSuspects = Array.Empty<string>();
    private volatile IReadOnlySet<string> _quarantine = new HashSet<string>();
    private long _nextId;

    public PluginHostClient(string pluginHostExePath, string helperExePath, string pluginsDir, Action<byte[]> onRelayMessage, HelperClient? sharedHelper)
    {
        // helperExePath n'est pas utilisé ici : les appels helper du host passent par le client partagé.
        _pluginHostExePath = pluginHostExePath;
        _pluginsDir = pluginsDir;
        _onRelayMessage = onRelayMessage;
        _sharedHelper = sharedHelper;
        _manifests = new PluginManifestScanner(pluginsDir);
    }

    public bool IsReady => _ready;
    public int? ProcessId => _channel?.IsOpen == true ? _process?.Id : null;
    public IReadOnlyList<string> LastCrashSuspects => _crashSuspects;

    public event Action? OnReady;
    public event Func<Task>? OnExited;
    public event Action? OnRescan;

    public bool SupportsRpc(string method) => _ready && _methods.Contains(method);

    public void Start()
    {
        if (_disposed || _channel?.IsOpen == true) return;
        if (string.IsNullOrEmpty(_pluginHostExePath))
        {
            _log.Warn("[pluginhost] RWS_PLUGINHOST_EXE_PATH non défini — host non lancé.");
            return;
        }
        try
        {
            var process = JsonLineChannel.StartProcess(_pluginHostExePath, "--plugins-dir", _pluginsDir);
            var channel = JsonLineChannel.ForProcess("pluginhost", process);
            channel.OnMessage += OnHostMessage;
            channel.OnClosed += () => _ = OnHostClosedAsync(process);
            _process = process;
            _channel = channel;
            channel.Start();
            _log.Info($"[pluginhost] lancé pid={process.Id} plugins={_pluginsDir}");
        }
        catch (Exception ex)
        {
            _log.Error($"[pluginhost] lancement échoué ({_pluginHostExePath}) : {ex.Message}");
        }
    }

    private void OnHostMessage(JsonElement msg)
    {
        if (msg.TryGetProperty("relay", out var relay) && relay.ValueKind == JsonValueKind.Object)
        {
            _onRelayMessage(Encoding.UTF8.GetBytes(relay.GetRawText()));
            return;
        }
        var method = msg.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        var @params = msg.TryGetProperty("params", out var p) ? p : default;
        if (msg.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String && method != null)
        {
            _ = AnswerHelperCallAsync(idEl.GetString()!, method, @params);
            return;
        }
        switch (method)
        {
            case "ready":
                if (@params.ValueKind == JsonValueKind.Object && @params.TryGetProperty("methods", out var methods) && methods.ValueKind == JsonValueKind.Array)
                    _methods = methods.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet(StringComparer.Ordinal);
                NoteLoaded(@params);
                _ready = true;
                _log.Info($"[pluginhost] prêt ({_loaded.Count} plugin(s) chargé(s)).");
                OnReady?.Invoke();
                break;
            case "rescan":
                Rescan();
                break;
            default:
                _log.Info($"[pluginhost] message ignoré : {method}");
                break;
        }
    }

    private void Rescan()
    {
        _manifests = new PluginManifestScanner(_pluginsDir);
        OnRescan?.Invoke();
    }

    /// <summary>Le host appelle le helper de la session via l'agent.</summary>
    private async Task AnswerHelperCallAsync(string id, string method, JsonElement @params)
    {
        byte[] reply;
        try
        {
            if (_sharedHelper is null) throw new InvalidOperationException("helper_unavailable");
            var args = @params.ValueKind == JsonValueKind.Object ? JsonSerializer.SerializeToNode(@params, AgentJsonContext.Default.JsonElement) as JsonObject : null;
            var result = await _sharedHelper.CallAsync(method, args).ConfigureAwait(false);
            reply = JsonSerializer.SerializeToUtf8Bytes(new RpcResponse(id, JsonSerializer.SerializeToNode(result, AgentJsonContext.Default.JsonElement)), AgentJsonContext.Default.RpcResponse);
        }
        catch (Exception ex)
        {
            reply = JsonSerializer.SerializeToUtf8Bytes(new JsonObject { ["id"] = id, ["error"] = ex.Message }, AgentJsonContext.Default.JsonObject);
        }
        try { await (_channel?.PostAsync(reply) ?? Task.CompletedTask).ConfigureAwait(false); }
        catch (Exception ex) { _log.Warn($"[pluginhost] réponse {method} non envoyée : {ex.Message}"); }
    }

    private async Task OnHostClosedAsync(Process process)
    {
        _ready = false;
        // Les plugins dont un outil tournait au moment de la chute sont les suspects.
        _crashSuspects = _inFlight.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        try { if (!process.HasExited) process.Kill(true); } catch { }
        if (_disposed) return;
        process.Dispose();
        _log.Warn($"[pluginhost] host arrêté (suspects: {string.Join(",", _crashSuspects)}).");
        try { if (OnExited != null) await OnExited().ConfigureAwait(false); }
        catch (Exception ex) { _log.Warn("[pluginhost] OnExited : " + ex.Message); }

        var decision = _restartBudget.Consume(DateTime.UtcNow);
        if (!decision.Allowed)
        {
            _log.Error($"[pluginhost] redémarrage abandonné ({decision.Attempt}/{decision.MaxAttempts} en {decision.Window}).");
            return;
        }
        await Task.Delay(decision.Delay).ConfigureAwait(false);
        if (_disposed) return;
        Rescan();
        Start();
    }

    public JsonElement? GetCapabilities() => _manifests.BuildCapabilitiesElement();

    public bool Handles(string toolName)
        => _manifests.ToolToPlugin.TryGetValue(toolName, out var pluginId) && !_quarantine.Contains(pluginId);

    public async Task<ToolResult> InvokeAsync(string toolName, JsonElement @params, string jobId, CancellationToken ct = default)
    {
        var channel = _channel;
        if (!_ready || channel is null) return new ToolResult(false, null, "plugin_host_unavailable");
        var id = NextId();
        _inFlight[id] = _manifests.ToolToPlugin.GetValueOrDefault(toolName) ?? toolName;
        try
        {
            var request = new DispatchRequest(id, "invoke", new InvokeParams(toolName, @params.ValueKind == JsonValueKind.Undefined ? NoParams : @params, jobId));
            var result = await channel.CallAsync(id, JsonSerializer.SerializeToUtf8Bytes(request, AgentJsonContext.Default.DispatchRequest), InvokeTimeout, ct).ConfigureAwait(false);
            // Réponse = ToolResult du plugin : { ok, result?, error? }.
            var ok = result.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            object? value = result.TryGetProperty("result", out var r) ? r : null;
            var error = result.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            return new ToolResult(ok, value, error);
        }
        catch (Exception ex)
        {
            return new ToolResult(false, null, ex.Message);
        }
        finally { _inFlight.TryRemove(id, out _); }
    }

    /// <summary>null = host indisponible (non prêt, erreur, délai dépassé).</summary>
    public async Task<JsonElement?> CallMethodAsync(string method, JsonNode? @params = null, CancellationToken ct = default)
    {
        var channel = _channel;
        if (!_ready || channel is null) return null;
        var id = NextId();
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new RpcRequest(id, method, @params), AgentJsonContext.Default.RpcRequest);
            var result = await channel.CallAsync(id, bytes, MethodTimeout, ct).ConfigureAwait(false);
            NoteLoaded(result);
            return result;
        }
        catch (Exception ex)
        {
            _log.Warn($"[pluginhost] {method} échoué : {ex.Message}");
            return null;
        }
    }

    /// <summary>Le host donne la liste des plugins chargés dans <c>loaded</c> (ready, unload, snapshot).</summary>
    private void NoteLoaded(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("loaded", out var loaded) && loaded.ValueKind == JsonValueKind.Array)
            _loaded = loaded.EnumerateArray().Select(x => x.GetString() ?? "").ToArray();
    }

    private string NextId() => "a" + Interlocked.Increment(ref _nextId);

    public IReadOnlyList<string> GetLoadedPluginIds() => _ready ? _loaded : Array.Empty<string>();

    public IReadOnlyList<string> GetInstalledPluginIds() => _manifests.Plugins.Select(p => p.Id).ToArray();

    public async Task<bool> UnloadAsync(string? pluginId = null, bool all = false, CancellationToken ct = default)
        => await CallMethodAsync("plugin.unload", new JsonObject { ["pluginId"] = pluginId, ["all"] = all }, ct).ConfigureAwait(false) is not null;

    public Task<JsonElement?> SnapshotAsync(CancellationToken ct = default) => CallMethodAsync("plugin.snapshot", null, ct);

    /// <summary>Sans métadonnée explicite, un outil connu compte comme destructif.</summary>
    public bool TryGetToolMetadata(string toolName, out string? capability, out bool destructive)
    {
        if (!_manifests.ToolMetadata.TryGetValue(toolName, out var tool))
        {
            capability = null;
            destructive = true;
            return false;
        }
        capability = tool.Capability;
        destructive = tool.Destructive ?? true;
        return true;
    }

    public void SetQuarantine(IReadOnlySet<string> pluginIds)
        => _quarantine = new HashSet<string>(pluginIds, StringComparer.OrdinalIgnoreCase);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _ready = false;
        var channel = _channel;
        var process = _process;
        if (channel is null || process is null) return;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new ShutdownRequest(NextId(), "shutdown"), AgentJsonContext.Default.ShutdownRequest);
            channel.PostAsync(bytes).Wait(TimeSpan.FromSeconds(2));
            if (!process.WaitForExit(3000)) process.Kill(true);
        }
        catch { try { process.Kill(true); } catch { } }
        channel.Dispose();
        process.Dispose();
    }
}
