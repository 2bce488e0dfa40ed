using System.Buffers;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using RenveTor.Agent.Crypto;
using RenveTor.Net;

namespace RenveTor.Agent;

/// <summary>
/// Client WebSocket agent : connexion, reconnexion avec backoff, join session,
/// send loop, budget de file par priorité avec annulation sur perte fiable.
/// </summary>
public sealed class AgentClient : IAsyncDisposable
{
    private readonly Logger _log = Logger.Instance;

    // ── Tracking attach/detach WS ────────────────────────────────────────────
    // `_wsAttachedSinceTicks` : horodatage (UTC) du passage à l'état attaché ;
    // 0 = détachée. `_wsDisconnectedSinceTicks` mémorise l'horodatage de la
    // première détection de détachement depuis la dernière session rejointe.
    private long _wsAttachedSinceTicks;
    private long _wsDisconnectedSinceTicks;
    private long _lastSessionAttachedMs;

    /// <summary>Début (ticks UTC) du dispatch applicatif en cours — 0 si libre.</summary>
    private long _dispatchBusySinceTicks;

    // Stall Detection : timestamp UTC du dernier octet reçu. Le watchdog annule
    // la connexion si rien ne revient dans le délai (s'il est activé).
    private long _lastReceiveTicks;

    // Backoff exponentiel borné :
    // délai = min(MaxDelayMs, BaseDelayMs × 2 ^ (consecutiveFailures - 1)) + jitter.
    private const int BaseDelayMs = 2_000;
    private const int MaxDelayMs = 60_000;

    // Rotation multi-serveur : après N échecs consécutifs sur le serveur courant,
    // on bascule au suivant dans la liste ordonnée. Couvre les cas où un serveur tombe
    // (EOF mid-handshake, refus TCP, TLS error) — sans cette rotation, l'agent
    // reste bloqué à attendre la reprise du serveur down.
    private const int RelayRotateAfterFailures = 3;

    // Timeout de la connexion initiale : ConnectAsync est borné par un
    // CancellationTokenSource (ConnectTimeoutMs).
    private const int ConnectTimeoutMs = 15_000;

    // KeepAliveInterval / KeepAliveTimeout natifs du ClientWebSocket.
    private const int KeepaliveIntervalSeconds = 20;
    private const int KeepaliveTimeoutSeconds = 25;

    // Stall Detection : pas de données reçues pendant ce délai ⇒ la connexion est
    // considérée morte, le ws.Abort() force la sortie de ReceiveAsync.
    // 0 = watchdog désactivé (défaut).
    private const int ReadStallDefaultMs = 0;

    // Connexion "stable" = restée attachée N secondes ⇒ on repart du délai minimum
    // (et on remet à zéro le compteur d'échecs et le rotor multi-serveur).
    private const int StableConnectionMs = 60_000;

    // ── Backpressure des sorties WebSocket ──────────────────────────────────
    // La file binaire temps réel (vidéo) est bornée : en cas de saturation, les
    // frames non keyframe sont droppées pour conserver les keyframes.
    private const int DefaultBinaryQueueCapacity = 32;

    // Budgets fixes par classe MUX. Un débordement d'une file fiable ferme le WS.
    private const int DefaultMuxControlQueueCapacity = 512;

    private const int DefaultMuxReliableQueueCapacity = 1024;

    private const int DefaultMuxBulkQueueCapacity = 128;

    // Taille max de charge utile MUX : 16 MiB par défaut, réduite si le relais
    // annonce une valeur plus petite dans `mux.handshake`.
    private int _muxMaxPayloadBytes = MuxProtocol.DefaultMaxPayloadBytes;

    // ── Handshake MUX ──
    // mux.handshake reçu ⇒ mux.ready renvoyé. Le data-plane MUX (frames binaires)
    // n'est actif qu'après `mux.ready:ack` du relais.
    // Compare Volatile.Read (sender threads) / Volatile.Write (receive thread).
    private int _muxReady;

    // agentPeerIdx négocié dans le handshake ; porté dans l'en-tête de chaque frame émise.
    private ushort _muxAgentPeerIdx;

    public bool MuxReady => Volatile.Read(ref _muxReady) == 1;

    /// <summary>UTC du début du dispatch applicatif en cours ; <c>null</c> si libre.</summary>
    public DateTime? DispatchBusySinceUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _dispatchBusySinceTicks);
            return ticks != 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
    }

    /// <summary>
    /// Budget de file binaire (frames vidéo) sortant, lu dans les réglages au
    /// démarrage de la boucle d'envoi.
    /// </summary>
    private int _binaryQueueCapacity;

    // Protège _lastSessionAttachedMs / _wsAttachedSinceTicks / _wsDisconnectedSinceTicks.
    private readonly object _attachLock = new();

    public bool WsConnected
    {
        get { lock (_attachLock) { return _wsAttachedSinceTicks != 0; } }
    }

    /// <summary>
    /// UTC de la première détection de détachement depuis la dernière session
    /// rejointe. <c>null</c> tant que la session est rejointe.
    /// </summary>
    public DateTime? WsDisconnectedSinceUtc
    {
        get
        {
            lock (_attachLock)
            {
                return _wsDisconnectedSinceTicks != 0
                    ? new DateTime(_wsDisconnectedSinceTicks, DateTimeKind.Utc)
                    : null;
            }
        }
    }

    /// <summary>
    /// Marque explicitement la session comme attachée et efface le repère de détachement.
    /// </summary>
    public void MarkSessionJoined()
    {
        lock (_attachLock)
        {
            if (_wsAttachedSinceTicks == 0)
                _wsAttachedSinceTicks = DateTime.UtcNow.Ticks;
            _wsDisconnectedSinceTicks = 0;
        }
    }

    private void MarkWsDetached()
    {
        var firedHook = false;
        lock (_attachLock)
        {
            _wsAttachedSinceTicks = 0;
            if (_wsDisconnectedSinceTicks == 0)
            {
                // Première détection de détachement — pose le repère. Les
                // détachements suivants ne ré-écrivent pas WsDisconnectedSinceUtc.
                _wsDisconnectedSinceTicks = DateTime.UtcNow.Ticks;
                firedHook = true;
            }
        }
        // Hook hors lock pour ne jamais bloquer le writer.
        // Try/catch : un hook qui explose ne doit pas rétropropager
        // dans MarkWsDetached (qui est appelé depuis un finally).
        if (firedHook)
        {
            try { OnWsDetached?.Invoke(); }
            catch (Exception ex) { _log.Warn($"[ws] hook OnWsDetached : {ex.Message}"); }
        }
    }

    /// <summary>
    /// Hook optionnel appelé (hors lock) au premier passage attach→detach.
    /// </summary>
    public Action? OnWsDetached { get; set; }

    private void CaptureLastSessionDuration()
    {
        lock (_attachLock)
        {
            _lastSessionAttachedMs = _wsAttachedSinceTicks == 0
                ? 0
                : (long)(DateTime.UtcNow - new DateTime(_wsAttachedSinceTicks, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }

    private long LastSessionAttachedMs()
    {
        lock (_attachLock)
        {
            return _lastSessionAttachedMs;
        }
    }

    private static void ReleaseFrame(OutgoingFrame frame)
    {
        if (frame.Pooled)
        {
            ArrayPool<byte>.Shared.Return(frame.Data);
        }
    }

    private readonly string? _relaysFilePath;
    private readonly string _sessionCode;
    private readonly string _token;
    private readonly Func<JsonDocument, Task> _onMessage;
    private readonly Action<byte[]>? _onBinary;
    private readonly Func<MuxFrame, Task>? _onMuxFrame;
    private readonly Action<TlsInspectionResult>? _onTlsInspection;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly object _binaryQueueLock = new();
    private ClientWebSocket? _ws;
    private HttpMessageInvoker? _wsInvoker;
    private Channel<OutgoingFrame>? _textQueue;
    private Channel<OutgoingFrame>? _muxControlQueue;
    private Channel<OutgoingFrame>? _muxReliableQueue;
    private Channel<OutgoingFrame>? _muxBulkQueue;
    private LinkedList<OutgoingFrame>? _binaryQueue;
    private Channel<bool>? _sendSignal;
    private bool _binaryQueueClosed;
    private CancellationTokenSource? _sendLoopCts;
    private Task? _sendLoopTask;
    private bool _disposed;

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Crée le client ; <paramref name="relayUrls"/> donne la liste ordonnée des relais
    /// (sinon <paramref name="relayUrl"/> seul).
    /// </summary>
    public AgentClient(string relayUrl, string sessionCode, string token,
                       Func<JsonDocument, Task> onMessage, Action<byte[]>? onBinary = null,
                       Action<TlsInspectionResult>? onTlsInspection = null,
                       IReadOnlyList<string>? relayUrls = null, string? relaysFilePath = null,
                       Func<MuxFrame, Task>? onMuxFrame = null)
    {
        // Liste ordonnée dédupliquée des relais. Primaire en tête ; tombe sur relayUrl
        // si la liste n'est pas fournie (rétrocompat avec les configs legacy).
        var seen = new List<string>();
        if (relayUrls != null)
        {
            foreach (var u in relayUrls)
            {
                if (!string.IsNullOrWhiteSpace(u) && !seen.Contains(u))
                {
                    seen.Add(u);
                }
            }
        }

        if (seen.Count == 0 && !string.IsNullOrWhiteSpace(relayUrl))
        {
            seen.Add(relayUrl);
        }

        _relayUrls = seen;
        _currentRelayIdx = 0;
        _failuresOnCurrentRelay = 0;
        _relaysFilePath = relaysFilePath;

        _sessionCode = sessionCode;
        _token = token;
        _onMessage = onMessage;
        _onBinary = onBinary;
        _onMuxFrame = onMuxFrame;
        _onTlsInspection = onTlsInspection;

        // État initial : agent encore "détaché" (WS pas encore connecté) ; le
        // repère de détachement part de la création du client.
        _wsDisconnectedSinceTicks = DateTime.UtcNow.Ticks;
    }

    // === Rotation multi-serveur ===
    //
    // Liste ordonnée des serveurs relais. Primaire en tête, fallbacks ensuite.
    // Basculement automatique via RegisterRelayFailureAndMaybeRotate().
    private List<string> _relayUrls;
    private int _currentRelayIdx;
    private int _failuresOnCurrentRelay;
    private int _rotationsSinceStable;

    /// <summary>Boucle de réception+reconnexion. Tourne jusqu'à ce que le token soit annulé.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        int consecutiveFailures = 0;

        while (!ct.IsCancellationRequested)
        {
            RefreshRelayListFromFile();
            try
            {
                await ConnectAndRunAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Shutdown propre
                break;
            }
            catch (Exception ex)
            {
                _log.Warn($"[ws] ws.detached reason=exception ({ex.GetType().Name}) — {ex.Message}");
            }

            if (ct.IsCancellationRequested) break;

            // Reset du compteur d'échecs et de la rotation si la connexion
            // a tenu assez de temps pour être considérée stable.
            if (LastSessionAttachedMs() >= StableConnectionMs)
            {
                consecutiveFailures = 0;
                _failuresOnCurrentRelay = 0;
                _rotationsSinceStable = 0;
            }
            else
            {
                consecutiveFailures++;

                // Incrémente le compteur d'échecs sur le serveur courant et bascule
                // au suivant si le seuil est atteint.
                bool fullCycleExhausted;
                if (RegisterRelayFailureAndMaybeRotate(out fullCycleExhausted) && !fullCycleExhausted)
                {
                    // Rotation déclenchée et premier cycle pas encore terminé ⇒
                    // on teste le nouveau relais sans pénalité de backoff.
                    consecutiveFailures = 0;
                }
            }

            // Backoff exponentiel borné + jitter ±20 % : évite que plusieurs agents
            // se reconnectent ensemble après une coupure relay. Plancher à 1 s.
            var rawDelay = (int)Math.Min(MaxDelayMs, BaseDelayMs * Math.Pow(2, Math.Max(0, consecutiveFailures - 1)));
            var jitter = (int)(rawDelay * 0.2 * (Random.Shared.NextDouble() * 2.0 - 1.0));
            var effectiveDelay = Math.Max(1_000, rawDelay + jitter);
            _log.Info($"[ws] ws.retry backoff={effectiveDelay}ms (échecs consécutifs={consecutiveFailures}, relais={_currentRelayIdx + 1}/{_relayUrls.Count})");

            try { await Task.Delay(effectiveDelay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }

        _log.Info("[ws] Boucle de reconnexion terminée (arrêt process).");
    }

    /// <summary>Serveur courant pour la tentative en cours. Boucle infinie sur la liste : après le dernier, revient au premier.</summary>
    private string CurrentRelay()
        => _relayUrls[_currentRelayIdx % _relayUrls.Count];

    /// <summary>
    /// Encapsule l'incrément du compteur d'échecs <c>_failuresOnCurrentRelay</c>
    /// et la bascule <c>_currentRelayIdx</c> au serveur suivant si le seuil de
    /// <c>RelayRotateAfterFailures</c> est atteint. Retourne <c>true</c> si la
    /// rotation a eu lieu (le caller peut alors réinitialiser <c>consecutiveFailures</c>),
    /// <c>false</c> sinon.
    /// </summary>
    private bool RegisterRelayFailureAndMaybeRotate(out bool fullCycleExhausted)
    {
        fullCycleExhausted = false;
        _failuresOnCurrentRelay++;
        if (_failuresOnCurrentRelay >= RelayRotateAfterFailures && _relayUrls.Count > 1)
        {
            var previous = CurrentRelay();
            _currentRelayIdx = (_currentRelayIdx + 1) % _relayUrls.Count;
            _failuresOnCurrentRelay = 0;
            _rotationsSinceStable++;
            fullCycleExhausted = _rotationsSinceStable >= _relayUrls.Count;
            _log.Warn($"[ws] relay.rotate from={previous} to={CurrentRelay()} (échecs sur la cible ; rotations={_rotationsSinceStable}, tourComplet={fullCycleExhausted})");
            return true;
        }
        return false;
    }

    /// <summary>Liste de relais (séparés par des retours à la ligne ou des virgules) : Split + Trim + dedup, ordre préservé.</summary>
    public static List<string> ParseRelayList(string raw)
    {
        var seen = new List<string>();
        foreach (var part in raw.Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var u = part.Trim();
            if (u.Length > 0 && !seen.Contains(u)) seen.Add(u);
        }
        return seen;
    }

    /// <summary>
    /// Re-lit le fichier des relais à chaque itération de <see cref="RunAsync"/>
    /// et conserve l'ordre fourni par le fichier (primaire en tête). Si le relais
    /// courant n'y figure plus, on repart du primaire.
    /// </summary>
    private void RefreshRelayListFromFile()
    {
        if (string.IsNullOrEmpty(_relaysFilePath)) return;
        try
        {
            if (!File.Exists(_relaysFilePath)) return;
            var raw = File.ReadAllText(_relaysFilePath);
            if (string.IsNullOrWhiteSpace(raw)) return;
            var seen = ParseRelayList(raw);
            if (seen.Count == 0) return;

            // Comparaison insensible à l'ordre : si le set est identique (mêmes URLs
            // peu importe l'ordre), on ne réinitialise PAS la rotation —
            // sinon on perdrait l'état "je cherchais le 3e relais" à chaque
            // tour de boucle.
            if (seen.Count == _relayUrls.Count
                && new HashSet<string>(seen).SetEquals(_relayUrls))
            {
                return; // pas de changement de contenu
            }

            var currentUrl = CurrentRelay();
            _relayUrls = seen;

            var newCurrentIdx = _relayUrls.IndexOf(currentUrl);
            if (newCurrentIdx >= 0)
            {
                // Conserve l'index du relais courant (pas de saut brutal).
                _currentRelayIdx = newCurrentIdx;
            }
            else
            {
                // L'URL courante a été retirée du fichier : force le retour
                // sur le primaire pour éviter un index hors borne.
                _currentRelayIdx = 0;
                _failuresOnCurrentRelay = 0;
                _rotationsSinceStable = 0;
            }

            _log.Info($"[ws] relay.list.refresh count={_relayUrls.Count} primary={_relayUrls[0]} current={CurrentRelay()} targetKept={newCurrentIdx >= 0}");
        }
        catch
        {
            // Lecture transitoire en échec (fichier verrouillé pendant un rewrite) :
            // on garde la liste courante en mémoire — la prochaine itération
            // tentera de nouveau.
        }
    }

    private async Task ConnectAndRunAsync(CancellationToken ct)
    {
        var wsUrl = ToWsUrl(CurrentRelay());
        _log.Info($"[ws] ws.connecting url={wsUrl} relay={_currentRelayIdx + 1}/{_relayUrls.Count}");

        ResetMuxState();

        _ws?.Dispose();
        _wsInvoker?.Dispose();
        _ws = new ClientWebSocket();
        // Keepalive natif : un ping WS toutes les 20s, timeout de réponse 25s.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(KeepaliveIntervalSeconds);
        TrySetKeepAliveTimeout(_ws.Options, TimeSpan.FromSeconds(KeepaliveTimeoutSeconds));
        var wsHandler = DohConnector.CreateHandler();
        if (TlsInspectionDetector.Enabled)
        {
            // Callback uniquement posé pour détecter une inspection TLS ; la
            // décision d'acceptation reste celle de la validation native .NET.
            wsHandler.SslOptions.RemoteCertificateValidationCallback = (_, cert, chain, errors) =>
            {
                try
                {
                    var result = TlsInspectionDetector.Inspect(cert, chain, errors);
                    if (result.Detected)
                    {
                        _log.Warn($"[tls] inspection détectée ({result.Reason}) issuer={result.Issuer} fp={result.Fingerprint[..Math.Min(16, result.Fingerprint.Length)]}…");
                        try { _onTlsInspection?.Invoke(result); } catch { /* best-effort */ }
                    }
                }
                catch { /* jamais bloquer la connexion pour de l'observabilité */ }
                // Seul un certificat sans erreur de validation est accepté.
                return errors == System.Net.Security.SslPolicyErrors.None;
            };
        }
        _wsInvoker = new HttpMessageInvoker(wsHandler);

        // Bearer le plus frais ⇒ toujours relu depuis le fichier agent.jwt au
        // moment de la connexion WS, pas la valeur capturée au démarrage. L'env var
        // RWS_AGENT_JWT sert de fallback, puis le token fourni au constructeur.
        var authJwt = ReadFreshAgentJwt() ?? Environment.GetEnvironmentVariable("RWS_AGENT_JWT");
        if (!string.IsNullOrWhiteSpace(authJwt))
        {
            _ws.Options.SetRequestHeader("Authorization", $"Bearer {authJwt}");
        }
        else if (!string.IsNullOrEmpty(_token))
        {
            _ws.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
        }

        // Timeout sur la connexion initiale : un accept bloqué (relay qui ne
        // répond pas, réseau mort) ne doit pas figer la boucle de reconnexion.
        using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connectCts.CancelAfter(ConnectTimeoutMs);
            try
            {
                await _ws.ConnectAsync(new Uri(wsUrl), _wsInvoker, connectCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Timeout de connexion WebSocket ({ConnectTimeoutMs} ms).");
            }
        }

        _log.Info("[ws] ws.connected");

        // Initialise le stall detection : sans ce reset, _lastReceiveTicks resterait
        // bloqué sur la dernière frame vue avant le drop précédent, et le watchdog
        // annulerait la connexion dès sa première itération.
        Interlocked.Exchange(ref _lastReceiveTicks, DateTime.UtcNow.Ticks);

        // Join session
        _log.Info($"[ws] ws.joining session={_sessionCode.ToUpperInvariant()}");
        var joinMsg = new SessionJoinRequest(
            Type: "session:join",
            Role: "agent",
            SessionCode: _sessionCode.ToUpperInvariant(),
            Label: $"{Environment.MachineName} C# agent",
            Platform: $"win32/{Environment.OSVersion.Version}"
        );
        await SendAsync(joinMsg, ct).ConfigureAwait(false);

        // Démarrer la boucle d'envoi dédiée
        StartSendLoop(ct);

        // Watchdog de lecture optionnel, annulé à la sortie de la réception.
        using var readWatchdogCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var readWatchdog = Task.Run(() => ReadStallWatchdogAsync(readWatchdogCts.Token), CancellationToken.None);

        // Réception
        try
        {
            await ReceiveLoopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            try { readWatchdogCts.Cancel(); } catch { /* déjà cancel */ }
            try { await readWatchdog.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* watchdog déjà sorti proprement */ }
            // Capture la durée de session AVANT que MarkWsDetached ne remette
            // _wsAttachedSinceTicks à zéro.
            CaptureLastSessionDuration();
            MarkWsDetached();

            // Arrête la boucle d'envoi en vidant la queue
            await StopSendLoopAsync().ConfigureAwait(false);
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buf = new ArraySegment<byte>(new byte[65536]);
        var msgBuf = new MemoryStream();

        while (_ws?.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await _ws!.ReceiveAsync(buf, ct).ConfigureAwait(false);
            Interlocked.Exchange(ref _lastReceiveTicks, DateTime.UtcNow.Ticks);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                _log.Info($"[ws] ws.detached reason=close {result.CloseStatus} {result.CloseStatusDescription}");
                break;
            }

            msgBuf.Write(buf.Array!, buf.Offset, result.Count);

            if (!result.EndOfMessage) continue;

            if (result.MessageType == WebSocketMessageType.Binary)
            {
                var data = msgBuf.ToArray();
                msgBuf.SetLength(0);
                if (data.Length == 0)
                {
                    continue;
                }

                if (MuxReady)
                {
                    // Hors RWS\0 ⇒ ignoré (pas de fallback legacy vidéo après mux.ready).
                    if (!MuxProtocol.HasMagic(data))
                    {
                        _log.Warn("[mux] Frame binaire non MUX ignorée (post-ready).");
                        continue;
                    }

                    if (!MuxProtocol.TryDecode(data, out var muxFrame, out var decodeError, _muxMaxPayloadBytes) || muxFrame is null)
                    {
                        _log.Warn($"[mux] Frame RWS\\0 invalide ({decodeError}) ignorée.");
                        continue;
                    }

                    await HandleMuxFrameAsync(muxFrame).ConfigureAwait(false);
                    continue;
                }

                if (_onBinary != null)
                {
                    try { _onBinary(data); }
                    catch (Exception ex) { _log.Error($"[ws] Erreur traitement trame binaire : {ex.Message}"); }
                }
                continue;
            }

            var text = Encoding.UTF8.GetString(msgBuf.ToArray());
            msgBuf.SetLength(0);

            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            try
            {
                var doc = JsonDocument.Parse(text);
                if (TryHandleMuxHandshake(doc))
                {
                    continue;
                }
                if (TryHandleMuxReadyAck(doc))
                {
                    continue;
                }
                // Marque l'agent comme occupé pendant l'exécution du dispatch
                // applicatif (exposé via DispatchBusySinceUtc).
                Interlocked.Exchange(ref _dispatchBusySinceTicks, DateTime.UtcNow.Ticks);
                try { await _onMessage(doc).ConfigureAwait(false); }
                finally { Interlocked.Exchange(ref _dispatchBusySinceTicks, 0); }
            }
            catch (Exception ex)
            {
                _log.Error($"[ws] Erreur traitement message : {ex.Message}");
            }
        }
    }

    private void ResetMuxState()
    {
        Volatile.Write(ref _muxReady, 0);
        _muxAgentPeerIdx = 0;
        _muxMaxPayloadBytes = MuxProtocol.DefaultMaxPayloadBytes;
    }

    /// <summary>
    /// Réponse au <c>mux.handshake</c> par <c>mux.ready</c>. Le data-plane MUX
    /// n'est armé qu'à réception de <c>mux.ready:ack</c>.
    /// </summary>
    private bool TryHandleMuxHandshake(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return false;
        if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return false;
        if (typeEl.GetString() != "mux.handshake") return false;
        if (!MuxProtocol.Enabled) return false;

        // Seule la version 1 est supportée : un autre numéro est ignoré sans
        // bloquer la session.
        int version = TryReadInt32(root, "version", out var parsedVersion) ? parsedVersion : 0;
        if (version != MuxProtocol.Version)
        {
            _log.Warn($"[mux] Handshake ignoré : version={version} attendue=1.");
            return true;
        }

        if (TryReadInt32(root, "maxPayloadBytes", out var advertisedMaxPayload) && advertisedMaxPayload > 0)
        {
            _muxMaxPayloadBytes = Math.Min(advertisedMaxPayload, MuxProtocol.DefaultMaxPayloadBytes);
        }
        else
        {
            // Valeur par défaut si non annoncée.
            _muxMaxPayloadBytes = MuxProtocol.DefaultMaxPayloadBytes;
        }

        if (TryReadInt32(root, "agentPeerIndex", out var agentPeerIdx) || TryReadInt32(root, "agentPeerIdx", out agentPeerIdx))
        {
            if (agentPeerIdx >= 0 && agentPeerIdx <= ushort.MaxValue)
            {
                _muxAgentPeerIdx = (ushort)agentPeerIdx;
            }
        }

        // Réponse mux.ready listant les channels supportés et la maxPayload négociée.
        // NE PAS encore armer le data-plane binaire ici : on l'arme seulement sur
        // mux.ready:ack du relais.
        SendJson(BuildMuxReadyJson(_muxMaxPayloadBytes));
        _log.Info($"[mux] handshake accepté version={version} agentPeerIdx={_muxAgentPeerIdx} maxPayload={_muxMaxPayloadBytes} channels={MuxProtocol.SupportedChannels.Count} — en attente de mux.ready:ack");
        return true;
    }

    private bool TryHandleMuxReadyAck(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return false;
        if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String) return false;
        if (typeEl.GetString() != "mux.ready:ack") return false;

        // Ack du relais ⇒ data-plane MUX activé.
        Volatile.Write(ref _muxReady, 1);
        _log.Info($"[mux] mux.ready:ack reçu — data-plane MUX activé (agentPeerIdx={_muxAgentPeerIdx} maxPayload={_muxMaxPayloadBytes}).");
        return true;
    }

    private static bool TryReadInt32(JsonElement root, string propertyName, out int value)
    {
        value = 0;
        return root.TryGetProperty(propertyName, out var e)
            && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out value);
    }

    /// <summary>
    /// Corps <c>mux.ready</c> : annonce la maxPayload négociée et la liste des
    /// channels supportés.
    /// </summary>
    private static byte[] BuildMuxReadyJson(int maxPayloadBytes)
    {
        return MuxProtocol.EncodeJsonPayload(MuxChannelId.Control, writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("type", "mux.ready");
            writer.WriteNumber("version", MuxProtocol.Version);
            writer.WriteNumber("headerSize", MuxProtocol.HeaderSize);
            writer.WriteNumber("maxPayloadBytes", maxPayloadBytes);

            writer.WriteStartArray("channels");
            foreach (var ch in MuxProtocol.SupportedChannels)
            {
                writer.WriteStringValue(MuxProtocol.ChannelName(ch));
            }
            writer.WriteEndArray();

            writer.WriteStartArray("flags");
            writer.WriteStringValue("json_payload_v1");
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    private async Task HandleMuxFrameAsync(MuxFrame frame)
    {
        if (TryHandleMuxPing(frame)) return;

        if (_onMuxFrame == null)
        {
            // Aucun consommateur attaché : on jette la frame.
            if (frame.Header.ChannelId is MuxChannelId.Video or MuxChannelId.Metrics)
            {
                // Video et Metrics : trop fréquentes pour être journalisées.
                return;
            }
            _log.Info($"[mux] Frame {MuxProtocol.ChannelName(frame.Header.ChannelId)} reçue sans callback applicatif.");
            return;
        }

        try
        {
            Interlocked.Exchange(ref _dispatchBusySinceTicks, DateTime.UtcNow.Ticks);
            try { await _onMuxFrame(frame).ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _dispatchBusySinceTicks, 0); }
        }
        catch (Exception ex)
        {
            _log.Error($"[mux] Erreur traitement frame {MuxProtocol.ChannelName(frame.Header.ChannelId)} : {ex.Message}");
        }
    }

    private bool TryHandleMuxPing(MuxFrame frame)
    {
        if (frame.Header.ChannelId != MuxChannelId.Control) return false;
        if (!MuxProtocol.TryParseJsonPayload(frame, out var doc, out _) || doc is null) return false;
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("type", out var typeEl)) return false;
            if (typeEl.ValueKind != JsonValueKind.String || typeEl.GetString() != "mux.ping") return false;

            var pong = MuxProtocol.EncodeJsonPayload(MuxChannelId.Control, writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("type", "mux.pong");
                writer.WriteNumber("version", MuxProtocol.Version);
                if (root.TryGetProperty("id", out var idEl)) { writer.WritePropertyName("id"); idEl.WriteTo(writer); }
                if (root.TryGetProperty("ts", out var tsEl)) { writer.WritePropertyName("ts"); tsEl.WriteTo(writer); }
                writer.WriteEndObject();
            });
            SendMux(MuxChannelId.Control, pong, toPeerIdx: frame.Header.FromPeerIdx,
                    streamId: frame.Header.StreamId, pluginId: frame.Header.PluginId,
                    routingScope: MuxRoutingScope.UnicastPeer,
                    targetOperatorId: frame.Header.TargetOperatorId);
            return true;
        }
    }

    /// <summary>
    /// Watchdog de lecture optionnel : si aucune donnée n'est reçue pendant le
    /// délai configuré (RWS_WS_READ_STALL_MS / WsReadStallMs), la connexion est
    /// abortée. Désactivé par défaut ou si la valeur est ≤ 0 ; sinon la plage
    /// valide est 15s..600s. Le keepalive natif assure la détection par défaut.
    /// </summary>
    private async Task ReadStallWatchdogAsync(CancellationToken ct)
    {
        var stallSetting = RenveTor.Shared.WindowsRuntimeSettings.GetString("Agent","RWS_WS_READ_STALL_MS", "WsReadStallMs");
        var stallMs = ReadStallDefaultMs;
        if (!string.IsNullOrWhiteSpace(stallSetting) && int.TryParse(stallSetting, out var parsed))
        {
            stallMs = parsed <= 0 ? 0 : Math.Clamp(parsed, ConnectTimeoutMs, 600_000);
        }
        if (stallMs <= 0)
        {
            _log.Info("[ws] read_stall watchdog désactivé — keepalive natif (KeepAliveTimeout) fait foi");
            return;
        }
        var pollMs = Math.Max(5000, stallMs / 2);
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(pollMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) continue;
            var lastTicksValue = Interlocked.Read(ref _lastReceiveTicks);
            if (lastTicksValue == 0) continue;
            var idleMs = (DateTime.UtcNow - new DateTime(lastTicksValue, DateTimeKind.Utc)).TotalMilliseconds;
            if (idleMs >= stallMs)
            {
                _log.Warn($"[ws] ws.detached reason=read_stall idle={(int)idleMs}ms — abort forcé");
                try { ws.Abort(); } catch { }
                return;
            }
        }
    }

    private static void TrySetKeepAliveTimeout(ClientWebSocketOptions opts, TimeSpan timeout)
    {
        // KeepAliveTimeout n'est pas exposé sur toutes les versions du framework :
        // fallback silencieux via reflection pour rester portable.
        try
        {
            var prop = typeof(ClientWebSocketOptions).GetProperty("KeepAliveTimeout");
            if (prop is not null && prop.CanWrite)
            {
                prop.SetValue(opts, timeout);
            }
        }
        catch { }
    }

    /// <summary>Envoie un JSON byte-wise à la queue d'envoi textuel (non bloquant côté caller).</summary>
    public void SendJson(byte[] json)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var queue = _textQueue;
        if (queue is null) return;
        try
        {
            if (!queue.Writer.TryWrite(new OutgoingFrame(json, json.Length, WebSocketMessageType.Text, false)))
            {
                _log.Warn("[ws] File envoi JSON pleine — message ignoré");
            }
            else
            {
                SignalSendQueue();
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[ws] Erreur queue envoi : {ex.Message}");
        }
    }

    /// <summary>Sérialise un message (contrat) et l'enfile pour envoi.</summary>
    public void Send<T>(T message)
    {
        var typeInfo = AgentJsonContext.Default.GetTypeInfo(typeof(T));
        if (typeInfo == null)
        {
            _log.Error($"[ws] Type non enregistré dans AgentJsonContext : {typeof(T).FullName} — frame ignorée (incompatible AOT)");
            return;
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(message, typeInfo);
        SendJson(json);
    }

    public void SendMux(MuxChannelId channel, byte[]? payload, MuxFlags flags = MuxFlags.None, ushort toPeerIdx = 0, uint streamId = 0, ushort pluginId = MuxProtocol.PluginNone, MuxRoutingScope routingScope = MuxRoutingScope.UnicastPeer, ushort targetOperatorId = 0)
    {
        var header = new MuxHeader(
            (uint)(payload?.Length ?? 0), channel, flags,
            FromPeerIdx: _muxAgentPeerIdx, ToPeerIdx: toPeerIdx, StreamId: streamId,
            PluginId: pluginId,
            RoutingScope: routingScope,
            TargetOperatorId: targetOperatorId);
        try
        {
            SendMux(new MuxFrame(header, payload));
        }
        catch (Exception ex)
        {
            _log.Warn($"[mux] Frame sortante rejetée channel={MuxProtocol.ChannelName(channel)} : {ex.Message}");
        }
    }

    public void SendMux(MuxFrame frame)
    {
        if (!MuxProtocol.Enabled || !MuxReady) return;
        if (_ws?.State != WebSocketState.Open) return;

        byte[] bytes;
        try { bytes = MuxProtocol.Encode(frame, _muxMaxPayloadBytes); }
        catch (Exception ex) { _log.Warn($"[mux] Frame sortante rejetée channel={MuxProtocol.ChannelName(frame.Header.ChannelId)} : {ex.Message}"); return; }

        var deliveryClass = MuxProtocol.DeliveryClass(frame.Header.ChannelId);
        if (deliveryClass == MuxDeliveryClass.DroppableRealtime)
        {
            // Le drop-oldest borne le CPU ; les frames non temps réel restent fiables.
            var keyframe = (frame.Header.Flags & MuxFlags.Keyframe) != 0;
            if (!EnqueueBinaryFrame(new OutgoingFrame(bytes, bytes.Length, WebSocketMessageType.Binary, false, keyframe)))
            {
                _log.Warn($"[mux] File realtime pleine — frame {MuxProtocol.ChannelName(frame.Header.ChannelId)} ignorée");
            }
            return;
        }

        var queue = deliveryClass switch
        {
            MuxDeliveryClass.ReliableControl => _muxControlQueue,
            MuxDeliveryClass.ReliableData => _muxReliableQueue,
            MuxDeliveryClass.Bulk => _muxBulkQueue,
            _ => null
        };
        if (queue is null) return;

        if (!queue.Writer.TryWrite(new OutgoingFrame(bytes, bytes.Length, WebSocketMessageType.Binary, false)))
        {
            AbortForReliableMuxOverflow(frame.Header.ChannelId, deliveryClass);
        }
        else
        {
            SignalSendQueue();
        }
    }

    /// <summary>Envoie des données binaires (vidéo RWF01) via la file d'envoi dédiée aux trames binaires.</summary>
    public void SendBinary(byte[] data, bool isKeyframe = false)
    {
        if (_ws?.State != WebSocketState.Open) return;
        if (_binaryQueue is null) return;
        if (!EnqueueBinaryFrame(new OutgoingFrame(data, data.Length, WebSocketMessageType.Binary, false, isKeyframe)))
        {
            _log.Warn("[ws] File video pleine — frame binaire ignorée");
        }
    }

    // Trame binaire fiable : passe par la file ReliableData ; un débordement
    // ferme le WS plutôt que de perdre la trame.
    public void SendBinaryReliable(byte[] data)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var queue = _muxReliableQueue;
        if (queue is null) return;
        if (queue.Writer.TryWrite(new OutgoingFrame(data, data.Length, WebSocketMessageType.Binary, false)))
        {
            SignalSendQueue();
        }
        else
        {
            AbortForReliableMuxOverflow(MuxChannelId.Rdp, MuxDeliveryClass.ReliableData);
        }
    }

    /// <summary>
    /// Envoie une trame binaire depuis un buffer loué à <see cref="ArrayPool{T}.Shared"/>.
    /// Le buffer est rendu au pool après l'envoi réussi ou rejeté. En cas d'échec
    /// (WebSocket fermé, file pleine), le buffer est rendu immédiatement pour
    /// éviter les fuites.
    /// </summary>
    public void SendBinaryPooled(byte[] data, int length, bool isKeyframe = false)
    {
        var queue = _binaryQueue;
        if (_ws?.State != WebSocketState.Open || queue is null)
        {
            ArrayPool<byte>.Shared.Return(data);
            return;
        }
        var frame = new OutgoingFrame(data, length, WebSocketMessageType.Binary, Pooled: true, isKeyframe);
        if (!EnqueueBinaryFrame(frame))
        {
            _log.Warn("[ws] File video pleine — frame binaire ignorée");
            ArrayPool<byte>.Shared.Return(data);
        }
    }

    private void StartSendLoop(CancellationToken parentCt)
    {
        _sendLoopCts?.Cancel();
        _sendLoopCts?.Dispose();
        _sendLoopCts = CancellationTokenSource.CreateLinkedTokenSource(parentCt);
        _textQueue = Channel.CreateUnbounded<OutgoingFrame>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        _muxControlQueue = CreateBoundedFrameQueue("RWS_MUX_CONTROL_QUEUE_CAPACITY", DefaultMuxControlQueueCapacity, min: 16, max: 4096);
        _muxReliableQueue = CreateBoundedFrameQueue("RWS_MUX_RELIABLE_QUEUE_CAPACITY", DefaultMuxReliableQueueCapacity, min: 16, max: 4096);
        _muxBulkQueue = CreateBoundedFrameQueue(
            "RWS_MUX_BULK_QUEUE_CAPACITY",
            DefaultMuxBulkQueueCapacity,
            min: 4,
            max: DefaultMuxReliableQueueCapacity);
        _binaryQueueCapacity = RenveTor.Shared.WindowsRuntimeSettings.GetInt("Agent", "RWS_WS_BINARY_QUEUE_CAPACITY", DefaultBinaryQueueCapacity, 1, 256, "WsBinaryQueueCapacity");
        lock (_binaryQueueLock)
        {
            _binaryQueue = new LinkedList<OutgoingFrame>();
            _binaryQueueClosed = false;
        }
        _sendSignal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.DropWrite,
            AllowSynchronousContinuations = false
        });
        _sendLoopTask = Task.Run(() => SendLoopAsync(_sendLoopCts.Token), CancellationToken.None);
    }

    private void SignalSendQueue() => _sendSignal?.Writer.TryWrite(true);

    private static Channel<OutgoingFrame> CreateBoundedFrameQueue(string envName, int fallback, int min, int max)
    {
        var capacity = RenveTor.Shared.WindowsRuntimeSettings.GetInt("Agent",envName, fallback, min, max, null);
        return Channel.CreateBounded<OutgoingFrame>(new BoundedChannelOptions(capacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        });
    }

    private void AbortForReliableMuxOverflow(MuxChannelId channel, MuxDeliveryClass deliveryClass)
    {
        _log.Error($"[mux] File {deliveryClass} saturée — fermeture WS pour éviter une perte fiable channel={MuxProtocol.ChannelName(channel)}.");
        try { _ws?.Abort(); }
        catch { /* déjà fermé */ }
        SignalSendQueue();
    }

    // File binaire bornée : quand elle est pleine, une frame non keyframe est
    // refusée ; une keyframe évince la plus ancienne non keyframe (ou, à défaut,
    // la plus ancienne frame).
    private bool EnqueueBinaryFrame(OutgoingFrame frame)
    {
        if (_binaryQueue is null) return false;

        lock (_binaryQueueLock)
        {
            if (_binaryQueueClosed) return false;

            if (_binaryQueue.Count >= _binaryQueueCapacity)
            {
                if (!frame.IsKeyframe) return false;
                if (!TryDropOldestNonKeyframeLocked(out var dropped))
                {
                    // Aucune non-keyframe en file : on fait quand même de la place
                    // pour cette keyframe en évinçant la plus ancienne frame.
                    if (_binaryQueue.First is null) return false;
                    dropped = _binaryQueue.First.Value;
                    _binaryQueue.RemoveFirst();
                }
                ReleaseFrame(dropped);
            }

            _binaryQueue.AddLast(frame);
            SignalSendQueue();
            return true;
        }
    }

    private bool TryDropOldestNonKeyframeLocked(out OutgoingFrame dropped)
    {
        for (var node = _binaryQueue!.First; node is not null; node = node.Next)
        {
            if (!node.Value.IsKeyframe)
            {
                dropped = node.Value;
                _binaryQueue.Remove(node);
                return true;
            }
        }

        dropped = null!;
        return false;
    }

    private bool TryTakeBinaryFrame(out OutgoingFrame frame)
    {
        lock (_binaryQueueLock)
        {
            var node = _binaryQueue?.First;
            if (node is null)
            {
                frame = null!;
                return false;
            }

            frame = node.Value;
            _binaryQueue!.RemoveFirst();
            return true;
        }
    }

    private static void DrainFrameQueue(Channel<OutgoingFrame>? queue)
    {
        if (queue is null) return;
        while (queue.Reader.TryRead(out var frame))
        {
            ReleaseFrame(frame);
        }
    }

    private async Task StopSendLoopAsync()
    {
        var cts = _sendLoopCts;
        var loopTask = _sendLoopTask;
        _textQueue?.Writer.TryComplete();
        _muxControlQueue?.Writer.TryComplete();
        _muxReliableQueue?.Writer.TryComplete();
        _muxBulkQueue?.Writer.TryComplete();
        lock (_binaryQueueLock)
        {
            if (_binaryQueue is not null)
            {
                _binaryQueueClosed = true;
                foreach (var frame in _binaryQueue)
                {
                    ReleaseFrame(frame);
                }

                _binaryQueue.Clear();
            }
        }
        _sendSignal?.Writer.TryComplete();
        cts?.Cancel();
        if (loopTask is not null)
        {
            try { await loopTask.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch { /* déjà arrêté ou timeout */ }
        }
        DrainFrameQueue(_muxControlQueue);
        DrainFrameQueue(_muxReliableQueue);
        DrainFrameQueue(_muxBulkQueue);
        cts?.Dispose();
        _sendLoopCts = null;
        _sendLoopTask = null;
        _textQueue = null;
        _muxControlQueue = null;
        _muxReliableQueue = null;
        _muxBulkQueue = null;
        _binaryQueue = null;
        _sendSignal = null;
    }

    /// <summary>
    /// Boucle dédiée à l'envoi des messages WebSocket, par ordre de priorité :
    /// texte, MUX control, MUX reliable, MUX bulk, puis file binaire temps réel.
    /// Attend un signal quand toutes les files sont vides.
    /// </summary>
    private async Task SendLoopAsync(CancellationToken ct)
    {
        var textReader = _textQueue!.Reader;
        var muxControlReader = _muxControlQueue!.Reader;
        var muxReliableReader = _muxReliableQueue!.Reader;
        var muxBulkReader = _muxBulkQueue!.Reader;
        var signalReader = _sendSignal!.Reader;

        while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
        {
            if (textReader.TryRead(out var textFrame))
            {
                await SendFrameAsync(textFrame, ct).ConfigureAwait(false);
                continue;
            }

            if (muxControlReader.TryRead(out var muxControlFrame))
            {
                await SendFrameAsync(muxControlFrame, ct).ConfigureAwait(false);
                continue;
            }

            if (muxReliableReader.TryRead(out var muxReliableFrame))
            {
                await SendFrameAsync(muxReliableFrame, ct).ConfigureAwait(false);
                continue;
            }

            if (muxBulkReader.TryRead(out var muxBulkFrame))
            {
                await SendFrameAsync(muxBulkFrame, ct).ConfigureAwait(false);
                continue;
            }

            if (TryTakeBinaryFrame(out var binaryFrame))
            {
                await SendFrameAsync(binaryFrame, ct).ConfigureAwait(false);
                continue;
            }

            if (!await signalReader.WaitToReadAsync(ct).ConfigureAwait(false)) break;
            while (signalReader.TryRead(out _)) { }
        }
    }

    private async Task SendFrameAsync(OutgoingFrame frame, CancellationToken ct)
    {
        try
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (_ws?.State != WebSocketState.Open) return;
                var segment = new ArraySegment<byte>(frame.Data, 0, frame.Length);
                await _ws!.SendAsync(segment, frame.Type, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Arrêt normal
        }
        catch (Exception ex)
        {
            _log.Warn($"[ws] Erreur envoi {(frame.Type == WebSocketMessageType.Binary ? "binaire" : "JSON")} : {ex.Message}");
        }
        finally
        {
            ReleaseFrame(frame);
        }
    }

    private async Task SendAsync<T>(T message, CancellationToken ct)
    {
        var typeInfo = AgentJsonContext.Default.GetTypeInfo(typeof(T));
        if (typeInfo == null)
        {
            _log.Error($"[ws] Type non enregistré dans AgentJsonContext : {typeof(T).FullName} — frame ignorée (incompatible AOT)");
            return;
        }
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Envoi direct (hors boucle d'envoi), sous le verrou d'envoi.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, typeInfo);
            await _ws!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Dernier token JWT lu depuis CommonApplicationData\RenveTor\agent.jwt.</summary>
    private static string? ReadFreshAgentJwt()
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RenveTor", "agent.jwt");
            if (File.Exists(path))
            {
                var value = File.ReadAllText(path).Trim();
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }
        catch { }
        return null;
    }

    // Lit un entier dans les réglages, borné à [min, max] ; fallback si absent ou invalide.
    private static int GetEnvInt(string name, int fallback, int min, int max)
    {
        if (!int.TryParse(RenveTor.Shared.WindowsRuntimeSettings.GetString("Agent",name), out var value))
        {
            return fallback;
        }

        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Convertit une URL HTTP(S) en URL WebSocket sur le chemin <c>/ws</c>.
    /// </summary>
    private static string ToWsUrl(string relayUrl)
    {
        var uri = new Uri(relayUrl);
        var scheme = uri.Scheme switch
        {
            "https" => "wss",
            "http" => "ws",
            "wss" => "wss",
            "ws" => "ws",
            _ => "ws"
        };
        // UriBuilder(ws, host, port, path) sans query string.
        return new UriBuilder(scheme, uri.Host, uri.Port, "/ws").ToString();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ws != null)
        {
            try
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            _ws.Dispose();
            _ws = null;
        }
        _wsInvoker?.Dispose();
        _wsInvoker = null;

        // Arrête la boucle d'envoi
        await StopSendLoopAsync().ConfigureAwait(false);
        _sendLock.Dispose();
    }

    private sealed record OutgoingFrame(
        byte[] Data,
        int Length,
        WebSocketMessageType Type,
        bool Pooled,
        bool IsKeyframe = false);
}
