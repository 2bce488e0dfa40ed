using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Client de la pipe <c>RenveTor-Host-Priv</c>, exposée par le service host
/// (<c>RenveTor.Host.Service.HostPrivPipeServer</c>).
///
/// Sert à dispatcher des commandes *privilégiées* vers le host tournant en
/// SYSTEM. Le cas d'usage principal : déclencher SendSAS (Ctrl+Alt+Del simulé
/// au login). C'est nécessaire parce que <c>sas.dll</c> :<br/>
/// 1) bloque explicitement la session 0 (caller SYSTEM dans session 0 retourne
///    silencieusement success sans produire l'event 27) ;<br/>
/// 2) requiert l'arg exact <c>sas.dll</c>, pas <c>sas</c>.<br/>
/// L'agent tourne en LocalSystem dans session 0 → il ne peut pas appeler
/// sas.dll lui-même. On délègue donc au host actif (session 1+).
///
/// Fail-open : si la pipe est absente ou l'accusé est absent, l'agent log
/// un warn et continue — pas de crash.
/// </summary>
public static class HostPrivClient
{
    private static readonly Logger _log = Logger.Instance;

    /// <summary>Nom de la pipe côté host. Doit rester aligné avec
    /// <c>RenveTor.Host.Service.HostPrivPipeServer.PipeName</c>.</summary>
    public const string PipeName = "RenveTor-Host-Priv";

    /// <summary>
    /// This value also bounds the wait for the SAS reply, so SAS waits up to 2s to connect and 2s
    /// to read.
    /// </summary>
    private const int ConnectTimeoutMs = 2000;

    /// <summary>Demande une commande SAS au host. Ne lève jamais.</summary>
    public static async Task<SasCommandResponse> RequestSasAsync()
    {
        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(false);

            // The trailing newline ends the request, since the host reads one line per command.
            var payload = Encoding.UTF8.GetBytes("sas\n");
            await pipe.WriteAsync(payload).ConfigureAwait(false);
            await pipe.FlushAsync().ConfigureAwait(false);

            // Attente de la réponse du host (1 ligne JSON, timeout 2s).
            using var readCts = new CancellationTokenSource(ConnectTimeoutMs);
            using var reader = new StreamReader(pipe, Encoding.UTF8,
                detectEncodingFromByteOrderMarks: false, 1024, leaveOpen: true);
            var line = await reader.ReadLineAsync(readCts.Token).ConfigureAwait(false);

            if (string.IsNullOrWhiteSpace(line))
            {
                _log.Warn("[hostpriv] sas sans accusé host.");
                // An empty or whitespace-only reply is treated like a reply timeout: the command
                // counts as delivered, but it is not acknowledged.
                return new SasCommandResponse(PipeOk: true, CommandOk: true, AckReceived: false, Error: "empty_response");
            }

            // A reply that parses but is not a JSON object leaves obj null, so ok and sent fall
            // back to false. A field of the wrong type makes GetValue throw, which lands in the
            // generic catch with PipeOk false.
            var obj = JsonNode.Parse(line) as JsonObject;
            var ok = obj?["ok"]?.GetValue<bool>() ?? false;
            var sent = obj?["sent"]?.GetValue<bool>() ?? false;
            var error = obj?["error"]?.GetValue<string>();
            _log.Info($"[hostpriv] sas réponse host ok={ok} sent={sent} error={error ?? ""}");
            // The host must report both ok and sent for the SAS to count as done. ok alone is not
            // enough.
            return new SasCommandResponse(PipeOk: true, CommandOk: ok && sent, AckReceived: true, Error: error);
        }
        catch (TimeoutException)
        {
            _log.Warn("[hostpriv] pipe host injoignable (timeout) — SendSAS indisponible.");
            return new SasCommandResponse(PipeOk: false, CommandOk: false, AckReceived: false, Error: "pipe_connect_timeout");
        }
        catch (OperationCanceledException)
        {
            _log.Warn("[hostpriv] timeout réponse host pour sas.");
            // The request was already written when the reply times out, so SAS is reported as sent
            // (CommandOk true) with AckReceived false. Callers must read AckReceived to tell a
            // confirmed SendSAS from an assumed one.
            return new SasCommandResponse(PipeOk: true, CommandOk: true, AckReceived: false, Error: "response_timeout");
        }
        catch (IOException ex)
        {
            _log.Warn($"[hostpriv] pipe host indisponible : {ex.Message}");
            return new SasCommandResponse(PipeOk: false, CommandOk: false, AckReceived: false, Error: ex.Message);
        }
        catch (Exception ex)
        {
            _log.Warn($"[hostpriv] erreur RequestSas : {ex.Message}");
            return new SasCommandResponse(PipeOk: false, CommandOk: false, AckReceived: false, Error: ex.Message);
        }
        finally
        {
            if (pipe is not null) await pipe.DisposeAsync();
        }
    }

    public sealed record SasCommandResponse(bool PipeOk, bool CommandOk, bool AckReceived, string? Error);

    public sealed record VddCommandResponse(bool PipeOk, bool CommandOk, JsonObject? Result, string? Error);

    public static async Task<bool> RequestVddAsync(string action)
    {
        var response = await RequestVddCommandAsync(action).ConfigureAwait(false);
        // Collapses the detailed response to a single success flag. The session, resolution and
        // display parameters are left unset.
        return response.PipeOk && response.CommandOk;
    }

    /// <summary>
    /// Envoie aussi la session cible pour VDD On Demand. Le host privilégié résout
    /// DeviceInterfaceGuid/queue/session, démarre la queue Slim via IDDProvider (WUDFHost LocalSystem),
    /// assigne la carte via VDDPROXY et attache la queue à la session console active.
    /// </summary>
    public static async Task<VddCommandResponse> RequestVddCommandAsync(string action, string? sessionId = null, string? resolution = null, int? width = null, int? height = null, int? displayCount = null, string? platform = null, int timeoutMs = 20000)
    {
        // Unknown actions are rejected before any pipe is opened, so the host only ever receives
        // this fixed set.
        if (action != "status" && action != "prepare" && action != "install" && action != "uninstall" && action != "enable" && action != "disable" && action != "configure" && action != "select")
        {
            _log.Warn($"[hostpriv] action VDD invalide : {action}");
            return new VddCommandResponse(PipeOk: false, CommandOk: false, Result: null, Error: "invalid_action");
        }

        NamedPipeClientStream? pipe = null;
        try
        {
            pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMs).ConfigureAwait(false);

            var json = JsonSerializer.Serialize(new VddRequest("vdd", action, sessionId, resolution, width, height, displayCount, platform), AgentJsonContext.Default.VddRequest);
            var payload = Encoding.UTF8.GetBytes(json + "\n");
            await pipe.WriteAsync(payload).ConfigureAwait(false);
            await pipe.FlushAsync().ConfigureAwait(false);

            // Only the read uses timeoutMs, default 20s, for the slower VDD operations. Connecting
            // is still capped at ConnectTimeoutMs.
            using var readCts = new CancellationTokenSource(timeoutMs);
            using var reader = new StreamReader(pipe, Encoding.UTF8,
                detectEncodingFromByteOrderMarks: false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(readCts.Token).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(line))
            {
                _log.Warn($"[hostpriv] vdd.{action} sans réponse host.");
                // Unlike SAS, a VDD command with no reply counts as failed. The host's outcome is
                // unknown, and callers rely on the result.
                return new VddCommandResponse(PipeOk: true, CommandOk: false, Result: null, Error: "empty_response");
            }

            // obj is returned whole as Result, so callers can read host fields beyond ok and
            // error. It is null for non-object replies.
            var obj = JsonNode.Parse(line) as JsonObject;
            var ok = obj?["ok"]?.GetValue<bool>() ?? false;
            var error = obj?["error"]?.GetValue<string>();
            _log.Info($"[hostpriv] vdd.{action} réponse host ok={ok} error={error ?? ""}");
            return new VddCommandResponse(PipeOk: true, CommandOk: ok, Result: obj, Error: error);
        }
        catch (TimeoutException)
        {
            _log.Warn("[hostpriv] pipe host injoignable (timeout) — VDD indisponible.");
            return new VddCommandResponse(PipeOk: false, CommandOk: false, Result: null, Error: "pipe_connect_timeout");
        }
        catch (OperationCanceledException)
        {
            _log.Warn($"[hostpriv] timeout réponse host pour vdd.{action}.");
            // A reply timeout keeps PipeOk true because the connection and the write succeeded.
            return new VddCommandResponse(PipeOk: true, CommandOk: false, Result: null, Error: "response_timeout");
        }
        catch (IOException ex)
        {
            _log.Warn($"[hostpriv] pipe host indisponible : {ex.Message}");
            return new VddCommandResponse(PipeOk: false, CommandOk: false, Result: null, Error: ex.Message);
        }
        catch (Exception ex)
        {
            _log.Warn($"[hostpriv] erreur RequestVdd : {ex.Message}");
            return new VddCommandResponse(PipeOk: false, CommandOk: false, Result: null, Error: ex.Message);
        }
        finally
        {
            if (pipe is not null) await pipe.DisposeAsync();
        }
    }

    /// <summary>Test de présence de la pipe (best-effort, ne lève pas).</summary>
    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            await using var pipe = new NamedPipeClientStream(
                ".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(500).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Any failure, including a timeout or access denied, reads as "not available".
            return false;
        }
    }
}
