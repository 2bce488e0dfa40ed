using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent.Tray;

/// <summary>
/// Côté agent de la connexion tray : un pipe nommé local (socket Unix hors Windows), un tray à la
/// fois, une ligne JSON par message. Le tray reçoit chat, demandes d'élévation et demandes de
/// support ; il envoie chat, élévation, envoi/annulation de fichier, décision consent et son état
/// (<c>controlMode</c>, <c>busy</c>).
/// </summary>
internal sealed class TrayIpcServer : IDisposable
{
    public const string DefaultPipeName = "RenveTor.Tray";

    private readonly MessageRouter _router;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private readonly Logger _log = Logger.Instance;
    private volatile JsonLineChannel? _channel;
    private int _nextId;

    public TrayIpcServer(MessageRouter router, string pipeName = DefaultPipeName)
    {
        _router = router;
        _pipeName = pipeName;
    }

    /// <summary>Dernier état reçu du tray ; le routeur s'en sert pour l'auto-accept.</summary>
    public string? ControlMode { get; private set; }
    public bool Busy { get; private set; }

    public void Start() => _ = Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using var channel = new JsonLineChannel("tray", pipe, pipe);
                channel.OnMessage += OnTrayMessage;
                channel.OnClosed += () => closed.TrySetResult();
                channel.Start();
                _channel = channel;
                _log.Info("[tray-ipc] tray connecté.");
                Push(new JsonObject { ["type"] = "relay:status", ["connected"] = _router.IsConnectedToRelay() });
                await closed.Task.WaitAsync(_cts.Token).ConfigureAwait(false);
                _channel = null;
                // L'état du tray (mode, occupé) ne survit pas à sa connexion.
                ControlMode = null;
                Busy = false;
                _log.Info("[tray-ipc] tray déconnecté.");
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                _log.Warn($"[tray-ipc] pipe {_pipeName} : {ex.Message}");
                try { await Task.Delay(2000, _cts.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private void OnTrayMessage(JsonElement msg)
    {
        string? Opt(string name) => msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        string Str(string name) => Opt(name) ?? "";
        switch (Str("type"))
        {
            case "chat":
                _router.SendChatToRelay(Str("text"));
                break;
            case "elevation:request":
                var paths = msg.TryGetProperty("paths", out var p) && p.ValueKind == JsonValueKind.Array
                    ? p.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                    : new List<string>();
                _router.SendClientElevationRequest(paths, Opt("reason")!);
                break;
            case "file:send":
                _router.SendFileTransfer(Str("path"));
                break;
            case "file:cancel":
                _router.CancelFileTransfer(Str("transferId"));
                break;
            case "consent:decision":
                _router.HandleTrayConsentDecision(Str("requestId"),
                    msg.TryGetProperty("approved", out var a) && a.ValueKind == JsonValueKind.True, Str("decidedBy"));
                break;
            case "status":
                ControlMode = Str("controlMode");
                Busy = msg.TryGetProperty("busy", out var b) && b.ValueKind == JsonValueKind.True;
                break;
            default:
                _log.Info($"[tray-ipc] message tray ignoré : {Str("type")}");
                break;
        }
    }

    private void Push(JsonObject message)
    {
        var channel = _channel;
        if (channel is null) { _log.Info($"[tray-ipc] pas de tray connecté — {message["type"]} non transmis."); return; }
        _ = channel.PostAsync(JsonSerializer.SerializeToUtf8Bytes(message, AgentJsonContext.Default.JsonObject))
            .ContinueWith(t => _log.Warn($"[tray-ipc] envoi au tray échoué : {t.Exception?.GetBaseException().Message}"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    public void PushChat(string from, string label, string text)
        => Push(new JsonObject { ["type"] = "chat", ["from"] = from, ["label"] = label, ["text"] = text });

    public void PushElevationRequested(string reason, string label)
        => Push(new JsonObject { ["type"] = "elevation:requested", ["reason"] = reason, ["label"] = label });

    /// <summary>
    /// Soumet une demande de support au tray et attend sa réponse <c>{id, result:{approved}}</c> ;
    /// sans tray, sans réponse dans le délai ou sur erreur, la demande est refusée.
    /// </summary>
    public async Task<bool> RequestSupportDecisionAsync(string operatorLabel, TimeSpan timeout)
    {
        var channel = _channel;
        if (channel is null) return false;
        var id = "support-" + Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture);
        var request = new JsonObject { ["id"] = id, ["type"] = "support:request", ["operator"] = operatorLabel };
        try
        {
            var result = await channel.CallAsync(id, JsonSerializer.SerializeToUtf8Bytes(request, AgentJsonContext.Default.JsonObject), timeout).ConfigureAwait(false);
            return result.TryGetProperty("approved", out var a) && a.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            _log.Warn($"[tray-ipc] demande de support {id} sans décision : {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _channel?.Dispose();
    }
}
