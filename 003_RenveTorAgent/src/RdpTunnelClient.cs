using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Agent-side RDP tunnel endpoint.
/// One TCP connection per tunnelId toward the RDP target (default 127.0.0.1:3389); operator bytes
/// are forwarded onto RDP as-is via binary WS frames.
/// </summary>
public sealed class RdpTunnelClient : IDisposable
{
    private const string DefaultRdpHost = "127.0.0.1";
    private const int DefaultRdpPort = 3389;
    private const int ReadBufferSize = 32 * 1024;

    /// <summary>Magic "RD" préfixant toute frame binaire RDP : 'R' 'D' + id(16B) + payload.</summary>
    private const byte FrameMagic0 = (byte)'R';
    private const byte FrameMagic1 = (byte)'D';
    private const int FrameHeaderSize = 2 + 16;

    /// <summary>Vrai si le buffer binaire commence par le magic RD.</summary>
    public static bool IsRdpFrame(ReadOnlySpan<byte> frame) =>
        frame.Length >= FrameHeaderSize && frame[0] == FrameMagic0 && frame[1] == FrameMagic1;

    private readonly Logger _log = Logger.Instance;
    private readonly ConcurrentDictionary<string, RdpTunnel> _tunnels = new();
    private readonly Action<byte[]> _send;
    private readonly Action<byte[]> _sendBinary;
    private bool _disposed;

    public RdpTunnelClient(Action<byte[]> send, Action<byte[]> sendBinary)
    {
        _send = send;
        _sendBinary = sendBinary;
    }

    public async Task HandleAsync(string type, JsonElement root)
    {
        var tunnelId = root.TryGetProperty("tunnelId", out var idEl) && idEl.ValueKind == JsonValueKind.String
            ? idEl.GetString() ?? ""
            : "";
        if (string.IsNullOrEmpty(tunnelId))
        {
            _log.Warn($"[rdp] Message {type} sans tunnelId — ignoré.");
            return;
        }

        switch (type)
        {
            case "rdp:open":
                var (host, port) = ParseOpenTarget(root);
                await OnOpenAsync(tunnelId, host, port).ConfigureAwait(false);
                break;
            case "rdp:close":
                OnClose(tunnelId, root);
                break;
            default:
                _log.Warn("[rdp] Type non géré : " + type);
                break;
        }
    }

    /// <summary>Traite une frame binaire RDP entrante (opérateur → RDP local).
    /// Frame: 'R' 'D' + id(16B) + payload. On route les payload bytes vers le TcpClient du tunnel.</summary>
    public void HandleBinaryFrame(byte[] frame)
    {
        if (frame.Length < FrameHeaderSize) return;
        var idSpan = new ReadOnlySpan<byte>(frame, 2, 16);
        // The 16 id bytes are read back in Guid.ToByteArray order, so the key matches the "D"
        // string form stored at open; an id that parses differently will not be found.
        var id = new Guid(idSpan).ToString();
        if (!_tunnels.TryGetValue(id, out var tunnel))
        {
            _log.Warn($"[rdp] trame binaire pour tunnel inconnu {id} — ignorée.");
            return;
        }
        var payloadLen = frame.Length - FrameHeaderSize;
        // A header-only frame carries nothing to write, so it is dropped without touching the
        // socket.
        if (payloadLen <= 0) return;
        var payload = new byte[payloadLen];
        Buffer.BlockCopy(frame, FrameHeaderSize, payload, 0, payloadLen);
        // The write is not awaited, so two frames arriving close together may have overlapping
        // writes on the same stream.
        _ = WriteToTunnelAsync(tunnel, payload);
    }

    /// <summary>
    /// Lit cible souhaitée dans params (défauts 127.0.0.1:3389).
    /// Accepte targetPort numérique OU suffixe ":port" dans targetHost (ex. "srv:3389" ou "[fe80::1]:3389").
    /// </summary>
    private static (string Host, int Port) ParseOpenTarget(JsonElement root)
    {
        var host = DefaultRdpHost;
        int? parsedFromHost = null;
        if (root.TryGetProperty("targetHost", out var th) && th.ValueKind == JsonValueKind.String)
        {
            var raw = (th.GetString() ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(raw))
            {
                (host, parsedFromHost) = SplitHostAndOptionalPort(raw);
            }
        }

        var port = parsedFromHost ?? DefaultRdpPort;
        if (root.TryGetProperty("targetPort", out var tp))
        {
            int? explicitPort = tp.ValueKind switch
            {
                JsonValueKind.String when int.TryParse(tp.GetString(), out var p) => p,
                JsonValueKind.Number when tp.TryGetInt32(out var n) => n,
                _ => null
            };
            // Ports outside 1..65535, non-integer strings and other JSON kinds are ignored,
            // keeping the earlier port.
            if (explicitPort is >= 1 and <= 65535) port = explicitPort.Value;
        }
        return (host, port);
    }

    private static (string Host, int? Port) SplitHostAndOptionalPort(string raw)
    {
        // Forme [ipv6]:port
        if (raw.Length >= 2 && raw[0] == '[')
        {
            var right = raw.IndexOf(']');
            if (right > 0)
            {
                var h = raw.Substring(1, right - 1);
                // The port text must be non-empty, e.g. "[fe80::1]:3389" gives ("fe80::1", 3389),
                // while "[fe80::1]:" gives the host with no port.
                if (raw.Length > right + 2 && raw[right + 1] == ':'
                    && int.TryParse(raw.AsSpan(right + 2), out var p6))
                    return (h, p6);
                return (h, null);
            }
        }

        // host:port (un seul ':')
        var i = raw.IndexOf(':');
        // With more than one colon the text is taken as a bare IPv6 host, so "fe80::1" is not
        // split.
        if (i > 0 && i == raw.LastIndexOf(':')
            && int.TryParse(raw.AsSpan(i + 1), out var p))
            return (raw[..i], p);

        return (raw, null);
    }

    private async Task OnOpenAsync(string tunnelId, string targetHost, int targetPort)
    {
        if (_disposed) { EmitError(tunnelId, "agent_shutting_down"); return; }
        // Reopening an existing id drops the old tunnel first, so the old read loop ends and only
        // one socket per id stays live.
        if (_tunnels.TryRemove(tunnelId, out var prev))
        {
            _log.Warn($"[rdp] tunnel {tunnelId} déjà ouvert — recréation.");
            prev.Dispose();
        }

        TcpClient tcp;
        try
        {
            tcp = new TcpClient { NoDelay = true };
            // The five-second limit covers only the connect call; a cancelled connect lands in the
            // OperationCanceledException branch as rdp_connect_timeout.
            using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(targetHost, targetPort, connectCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _log.Warn($"[rdp] tunnel {tunnelId} : timeout connexion {targetHost}:{targetPort}");
            EmitError(tunnelId,
                $"Impossible de joindre la cible RDP {targetHost}:{targetPort} depuis cet hôte (timeout TCP). " +
                "Vérifiez l'adresse, la route réseau et le pare-feu.",
                code: "rdp_connect_timeout");
            return;
        }
        catch (SocketException sockEx)
        {
            var (code, mapped) = sockEx.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused => ("rdp_connect_refused", "connexion refusée"),
                System.Net.Sockets.SocketError.NetworkUnreachable or System.Net.Sockets.SocketError.HostUnreachable
                    => ("rdp_connect_unreachable", "réseau ou hôte injoignable"),
                System.Net.Sockets.SocketError.TimedOut => ("rdp_connect_timeout", "timeout TCP"),
                _ => ("rdp_connect_failed", sockEx.Message)
            };
            _log.Warn($"[rdp] tunnel {tunnelId} : échec connexion {targetHost}:{targetPort} — {mapped} ({sockEx.SocketErrorCode})");
            EmitError(tunnelId,
                $"Impossible d'ouvrir la connexion RDP vers {targetHost}:{targetPort} depuis cet hôte : {mapped}.",
                code: code);
            return;
        }
        catch (Exception ex)
        {
            _log.Warn($"[rdp] tunnel {tunnelId} : échec connexion {targetHost}:{targetPort} — {ex.Message}");
            EmitError(tunnelId,
                $"Impossible d'ouvrir la connexion RDP vers {targetHost}:{targetPort} depuis cet hôte : {ex.Message}.",
                code: "rdp_connect_failed");
            return;
        }

        // The id is parsed only after connecting, so a non-GUID id still costs one TCP connect
        // before it is refused.
        byte[] idBytes;
        try
        {
            idBytes = Guid.Parse(tunnelId).ToByteArray();
        }
        catch (FormatException)
        {
            _log.Warn($"[rdp] tunnelId non-GUID '{tunnelId}' — incompatible avec le framing binaire.");
            tcp.Dispose();
            EmitError(tunnelId, "invalid_tunnel_id");
            return;
        }

        var cts = new CancellationTokenSource();
        var tunnel = new RdpTunnel
        {
            Id = tunnelId,
            IdBytes = idBytes,
            Tcp = tcp,
            Stream = tcp.GetStream(),
            Cts = cts
        };
        // If another open for the same id won the race, this new tunnel is discarded without any
        // message to the operator.
        if (!_tunnels.TryAdd(tunnelId, tunnel))
        {
            tunnel.Dispose();
            return;
        }

        _log.Info($"[rdp] tunnel {tunnelId} ouvert → {targetHost}:{targetPort}");
        // The token only stops the task from starting if cancelled first; once running, the loop
        // watches Cts itself.
        _ = Task.Run(() => ReadLoopAsync(tunnel), cts.Token);
    }

    private async Task ReadLoopAsync(RdpTunnel tunnel)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(ReadBufferSize);
        try
        {
            while (!tunnel.Cts.IsCancellationRequested)
            {
                var n = await tunnel.Stream.ReadAsync(buffer.AsMemory(0, ReadBufferSize), tunnel.Cts.Token).ConfigureAwait(false);
                if (n <= 0)
                {
                    _log.Info($"[rdp] tunnel {tunnel.Id} : EOF côté RDP local.");
                    break;
                }

                // Each chunk read becomes one frame: 'R' 'D', the 16 id bytes, then the n bytes
                // read, e.g. 18 + 1200 bytes for a 1200-byte read.
                var frame = new byte[FrameHeaderSize + n];
                frame[0] = FrameMagic0;
                frame[1] = FrameMagic1;
                Buffer.BlockCopy(tunnel.IdBytes, 0, frame, 2, 16);
                Buffer.BlockCopy(buffer, 0, frame, FrameHeaderSize, n);
                _sendBinary(frame);
                tunnel.RxFrames++;
                tunnel.RxBytes += n;
                // Logs the first five frames and then every 200th, so a long session does not
                // flood the log.
                if (tunnel.RxFrames <= 5 || tunnel.RxFrames % 200 == 0)
                {
                    _log.Info($"[rdp] tunnel {tunnel.Id} → opérateur : {tunnel.RxFrames} frames / {tunnel.RxBytes} o");
                }
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _log.Warn($"[rdp] tunnel {tunnel.Id} : erreur lecture — {ex.Message}");
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            // Only the path that removes the tunnel from the map disposes it and notifies the
            // operator, so close, write failure and EOF never report twice.
            if (_tunnels.TryRemove(tunnel.Id, out var t))
            {
                t.Dispose();
                if (tunnel.RxFrames == 0)
                {
                    // EOF/reset avant tout octet de réponse RDP → arbitrage de session probable côté
                    // cible : on surface le cas à l'opérateur pour ne pas lui laisser un popup RDP vierge.
                    _log.Info($"[rdp] tunnel {tunnel.Id} : socket fermée avant 1ère trame RDP (arbitrage de session probable).");
                    EmitError(tunnel.Id,
                        "La socket RDP a été fermée avant la fin du handshake — une session RDP existante occupe " +
                        "probablement cet utilisateur.",
                        code: "rdp_session_busy");
                }
                else
                {
                    EmitClose(tunnel.Id, "rdp_socket_closed");
                }
            }
        }
    }

    private async Task WriteToTunnelAsync(RdpTunnel tunnel, byte[] bytes)
    {
        try
        {
            await tunnel.Stream.WriteAsync(bytes.AsMemory(), tunnel.Cts.Token).ConfigureAwait(false);
            tunnel.TxFrames++;
            tunnel.TxBytes += bytes.Length;
            if (tunnel.TxFrames <= 5 || tunnel.TxFrames % 200 == 0)
            {
                _log.Info($"[rdp] tunnel {tunnel.Id} ← opérateur : {tunnel.TxFrames} frames / {tunnel.TxBytes} o");
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (Exception ex)
        {
            _log.Warn($"[rdp] tunnel {tunnel.Id} : erreur écriture — {ex.Message}");
            // Removal from the map decides who reports; if the read loop already removed the
            // tunnel, nothing more is sent here.
            if (_tunnels.TryRemove(tunnel.Id, out var t))
            {
                t.Dispose();
                EmitClose(tunnel.Id, "rdp_write_failed");
            }
        }
    }

    private void OnClose(string tunnelId, JsonElement root)
    {
        var reason = root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String
            ? r.GetString() ?? "operator_close"
            : "operator_close";
        // An unknown id is ignored and nothing is sent back, since the operator started this
        // close.
        if (_tunnels.TryRemove(tunnelId, out var t))
        {
            _log.Info($"[rdp] tunnel {tunnelId} fermé (raison: {reason}).");
            t.Dispose();
        }
    }

    private sealed class RdpTunnel : IDisposable
    {
        public int RxFrames;
        public long RxBytes;
        public int TxFrames;
        public long TxBytes;
        public required string Id { get; init; }
        public required byte[] IdBytes { get; init; }
        public required TcpClient Tcp { get; init; }
        public required NetworkStream Stream { get; init; }
        public required CancellationTokenSource Cts { get; init; }
        private int _disposed;

        public void Dispose()
        {
            // Dispose may run from the read loop, a write failure, close and shutdown; the
            // exchange makes only the first call do the work.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Cancelling first lets a pending read or write end with OperationCanceledException
            // before the stream goes away.
            try { Cts.Cancel(); } catch { }
            try { Stream.Dispose(); } catch { }
            try { Tcp.Close(); } catch { }
            try { Tcp.Dispose(); } catch { }
            try { Cts.Dispose(); } catch { }
        }
    }

    private void EmitClose(string tunnelId, string reason)
    {
        _send(JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["type"] = "rdp:close",
            ["tunnelId"] = tunnelId,
            ["reason"] = reason
        }, AgentJsonContext.Default.JsonObject));
    }

    /// <summary>
    /// Without a code field; used for agent_shutting_down and invalid_tunnel_id, carried in
    /// message.
    /// </summary>
    private void EmitError(string tunnelId, string message)
    {
        _send(JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["type"] = "rdp:error",
            ["tunnelId"] = tunnelId,
            ["message"] = message
        }, AgentJsonContext.Default.JsonObject));
    }

    /// <summary>Erreur RDP structurée : <c>code</c> stable
    /// (ex. rdp_connect_timeout, rdp_connect_refused, rdp_session_busy).</summary>
    private void EmitError(string tunnelId, string message, string code)
    {
        _send(JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["type"] = "rdp:error",
            ["tunnelId"] = tunnelId,
            ["code"] = code,
            ["message"] = message
        }, AgentJsonContext.Default.JsonObject));
    }

    public static bool IsRdpEnabled()
    {
        try
        {
            const string key = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
            using var reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            if (reg == null) return false;
            var val = reg.GetValue("fDenyTSConnections");
            // RDP counts as enabled only when fDenyTSConnections is zero; a missing key or value,
            // or any error, gives false.
            return val is int i ? (i == 0) : (val != null && Convert.ToInt32(val) == 0);
        }
        catch { return false; }
    }

    /// <summary>Ferme tous les tunnels RDP côté agent ; l'opérateur repartira sur un tunnel neuf.</summary>
    public void CloseAllTunnels(string reason)
    {
        if (_tunnels.IsEmpty) return;
        int n = 0;
        // Each entry is removed before it is disposed, so a read loop ending at the same time
        // finds it gone and sends no close or error.
        foreach (var key in _tunnels.Keys)
        {
            if (_tunnels.TryRemove(key, out var tn))
            {
                try { tn.Dispose(); } catch { }
                n++;
            }
        }
        if (n > 0)
        {
            _log.Info($"[rdp] {n} tunnel(s) fermé(s) ({reason}) — l'opérateur repartira sur un tunnel neuf.");
        }
    }

    public void Dispose()
    {
        // Setting the flag makes later rdp:open requests answer agent_shutting_down instead of
        // opening sockets.
        if (_disposed) return;
        _disposed = true;
        // Tunnels are disposed but not removed one by one, so their read loops find them gone
        // after Clear and send nothing.
        foreach (var tn in _tunnels.Values)
        {
            try { tn.Dispose(); } catch { }
        }
        _tunnels.Clear();
        _log.Info("[rdp] Tous les tunnels RDP fermés.");
    }
}
