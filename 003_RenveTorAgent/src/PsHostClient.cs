using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Shared;

namespace RenveTor.Agent;

/// <summary>
/// Client du PowerShellHost (processus compagnon SYSTEM). Lancé depuis son chemin, le host écrit
/// sur sa sortie standard une ligne <see cref="PsHostInfo"/> ; le client se connecte alors à
/// 127.0.0.1:Port et échange des lignes JSON <c>{id, method, params}</c> / <c>{id, result|error}</c>.
/// </summary>
public sealed class PsHostClient : IDisposable
{
    private static readonly TimeSpan CallTimeout = TimeSpan.FromMilliseconds(
        WindowsRuntimeSettings.GetInt("Agent", "RWS_PS_SYSTEM_TIMEOUT_MS", 60000, 1000, 3600000, "PsSystemTimeoutMs"));

    private readonly string _exePath;
    private readonly AgentAuditSink? _audit;
    private readonly Logger _log = Logger.Instance;
    private Process? _process;
    private TcpClient? _tcp;
    private JsonLineChannel? _channel;
    private int _nextId;

    public PsHostClient(string exePath, AgentAuditSink? audit = null)
    {
        _exePath = exePath;
        _audit = audit;
    }

    public bool IsReady => _channel?.IsOpen == true;

    /// <summary>Sans chemin configuré, rien n'est lancé et <see cref="IsReady"/> reste faux.</summary>
    public async Task StartAsync()
    {
        if (string.IsNullOrWhiteSpace(_exePath)) return;
        try
        {
            _process = JsonLineChannel.StartProcess(_exePath);
            _audit?.ChildProcess("pshost", _process);
            var line = await _process.StandardOutput.ReadLineAsync().ConfigureAwait(false)
                ?? throw new IOException("PowerShellHost terminé avant d'annoncer son port");
            var info = JsonSerializer.Deserialize(line, AgentJsonContext.Default.PsHostInfo)
                ?? throw new InvalidDataException("annonce PsHostInfo vide");
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(IPAddress.Loopback, info.Port).ConfigureAwait(false);
            var stream = _tcp.GetStream();
            _channel = new JsonLineChannel("pshost", stream, stream);
            _channel.OnClosed += () => _log.Warn("[pshost] connexion au PowerShellHost fermée.");
            _channel.Start();
            _log.Info($"[pshost] connecté port={info.Port} path={info.Path}");
        }
        catch (Exception ex)
        {
            _log.Warn($"[pshost] démarrage échoué ({_exePath}) : {ex.Message}");
        }
    }

    public Task<JsonElement> CallAsync(string method, JsonObject? @params)
    {
        var channel = _channel ?? throw new InvalidOperationException("pshost_not_ready");
        var id = Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        return channel.CallAsync(id, JsonSerializer.SerializeToUtf8Bytes(new RpcRequest(id, method, @params), AgentJsonContext.Default.RpcRequest), CallTimeout);
    }

    public void Dispose()
    {
        _channel?.Dispose();
        _tcp?.Dispose();
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); } catch { }
        _process?.Dispose();
    }
}
