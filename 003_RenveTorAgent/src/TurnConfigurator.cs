/*
 * Fetches TURN/ICE server credentials from a relay over HTTP, hands them to the WebRTC bridge, and
 * re-fetches before they expire. StartAsync runs the first refresh. Each successful refresh arms a
 * one-shot timer, and that timer's tick runs the same refresh, so the refreshes form a chain
 * rather than a fixed period. A 503, any other failed status, an unusable body or a failed apply
 * ends the chain and leaves the bridge without TURN. The linked cancellation source and the
 * disposed flag are checked before each fetch and again before the timer is re-armed.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace RenveTor.Agent;

public sealed class TurnConfigurator : IDisposable
{
    /// <summary>
    /// Used when the response has no usable ttl, and when it gives zero or a negative value.
    /// </summary>
    private const int DefaultTtlSeconds = 300;
    /// <summary>
    /// Re-arming happens this many seconds before expiry, but MinRefreshSeconds keeps short TTLs
    /// from causing a tight loop.
    /// </summary>
    private const int RefreshMarginSeconds = 30;
    private const int MinRefreshSeconds = 30;
    private const int HttpTimeoutSeconds = 10;

    private readonly WebRtcBridgeClient _bridge;
    private readonly string _relayUrl;
    private readonly string _sessionCode;
    private readonly string _fallbackToken;
    private readonly CancellationTokenSource _cts;
    private Timer? _refreshTimer;
    private bool _disposed;
    private readonly Logger _log = Logger.Instance;

    public TurnConfigurator(WebRtcBridgeClient bridge, string relayUrl, string sessionCode, string fallbackToken, CancellationToken ct)
    {
        _bridge = bridge;
        _relayUrl = relayUrl;
        _sessionCode = sessionCode;
        _fallbackToken = fallbackToken ?? "";
        // The linked source lets Dispose cancel an in-flight fetch on its own, while a
        // cancellation of the caller's token still propagates.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    }

    public async Task StartAsync()
    {
        await RefreshOnceAsync().ConfigureAwait(false);
    }

    private async Task RefreshOnceAsync()
    {
        if (_disposed || _cts.IsCancellationRequested) return;

        var ttlSeconds = DefaultTtlSeconds;
        try
        {
            var result = await FetchCredentialAsync(_cts.Token).ConfigureAwait(false);
            if (result is null)
            {
                // 503 ou erreur : relais sans TURN. Pas de refresh.
                return;
            }

            // ParseCredential already substitutes the default when ttl is missing; this line
            // covers zero or negative values.
            ttlSeconds = result.Value.ttl > 0 ? result.Value.ttl : DefaultTtlSeconds;

            await _bridge.ConfigureTurnAsync(result.Value.iceServers, _cts.Token).ConfigureAwait(false);
            _log.Info($"[turn] Config appliquée au bridge ({result.Value.iceServers.Count} serveur(s) ICE, ttl={ttlSeconds}s).");
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _log.Warn("[turn] Application de la config échouée : " + ex.Message + " — le bridge reste sans TURN (fallback WSS).");
            return;
        }

        // For example, ttl 300 gives max(30, 270) = 270 s, or 270000 ms; ttl 40 gives max(30, 10)
        // = 30 s.
        var nextMs = Math.Max(MinRefreshSeconds, ttlSeconds - RefreshMarginSeconds) * 1000;
        if (!_disposed && !_cts.IsCancellationRequested)
        {
            // The timer is created once with an infinite due time, so it stays idle until Change;
            // later refreshes reuse it.
            _refreshTimer ??= new Timer(OnRefreshTick, null, Timeout.Infinite, Timeout.Infinite);
            // The period is Infinite, so the timer fires once and the next tick depends on the
            // next successful refresh. If Dispose has already disposed the timer, the exception is
            // swallowed.
            try { _refreshTimer.Change(nextMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }
    }

    private void OnRefreshTick(object? _)
    {
        // The task is not awaited; RefreshOnceAsync catches and logs its own failures.
        _ = RefreshOnceAsync();
    }

    private async Task<(IReadOnlyList<IceServerConfig> iceServers, int ttl)?> FetchCredentialAsync(CancellationToken ct)
    {
        var url = _relayUrl.TrimEnd('/') + "/turn/credential?sessionCode=" + Uri.EscapeDataString(_sessionCode);

        // A fresh client with a 10-second timeout is built for each fetch and disposed together
        // with its handler.
        using var http = new HttpClient(RenveTor.Net.DohConnector.CreateHandler(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds) };
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // jwt frais relu depuis C:\ProgramData\RenveTor\agent.jwt — un jeton périmé ferait
        // échouer /turn/credential = HTTP 401, et le bridge resterait SANS config TURN.
        var jwt = ReadFreshAgentJwt() ?? Environment.GetEnvironmentVariable("RWS_AGENT_JWT") ?? _fallbackToken;
        if (!string.IsNullOrWhiteSpace(jwt))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        // A null result here ends the refresh chain, because RefreshOnceAsync returns before
        // re-arming the timer.
        if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
        {
            _log.Warn("[turn] Relais sans TURN (503) — bridge laissé sans config (fallback WSS opérateur).");
            return null;
        }
        if (!resp.IsSuccessStatusCode)
        {
            _log.Warn($"[turn] GET /turn/credential → HTTP {(int)resp.StatusCode} — config TURN ignorée.");
            return null;
        }

        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ParseCredential(body);
    }

    private (IReadOnlyList<IceServerConfig> iceServers, int ttl)? ParseCredential(string json)
    {
        try
        {
            // Malformed JSON throws and is caught below, which yields null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("iceServers", out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                _log.Warn("[turn] Réponse /turn/credential sans iceServers — ignorée.");
                return null;
            }

            var list = new List<IceServerConfig>();
            foreach (var server in arr.EnumerateArray())
            {
                // An entry with no usable URL is skipped. A missing username or credential becomes
                // an empty string.
                var urls = ReadUrls(server);
                if (urls.Length == 0) continue;
                var user = server.TryGetProperty("username", out var u) ? (u.GetString() ?? "") : "";
                var cred = server.TryGetProperty("credential", out var p) ? (p.GetString() ?? "") : "";
                list.Add(new IceServerConfig(urls, user, cred));
            }

            if (list.Count == 0)
            {
                _log.Warn("[turn] Aucun serveur ICE exploitable dans la réponse — ignorée.");
                return null;
            }

            // The ttl must be a JSON number that fits in an Int32: "ttl": 86400 gives 86400, while
            // "ttl": "600" gives the 300 default.
            var ttl = root.TryGetProperty("ttl", out var ttlEl) && ttlEl.ValueKind == JsonValueKind.Number && ttlEl.TryGetInt32(out var t) ? t : DefaultTtlSeconds;
            return (list, ttl);
        }
        catch (Exception ex)
        {
            _log.Warn("[turn] Parse réponse /turn/credential échoué : " + ex.Message);
            return null;
        }
    }

    private static string[] ReadUrls(JsonElement server)
    {
        // "urls" may be a single string or an array. Non-string and empty elements are dropped, so
        // ["stun:a", 5, ""] gives ["stun:a"].
        if (!server.TryGetProperty("urls", out var urlsEl)) return Array.Empty<string>();
        if (urlsEl.ValueKind == JsonValueKind.String)
        {
            var s = urlsEl.GetString();
            return string.IsNullOrEmpty(s) ? Array.Empty<string>() : new[] { s! };
        }
        if (urlsEl.ValueKind == JsonValueKind.Array)
        {
            var list = new List<string>();
            foreach (var e in urlsEl.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.String) continue;
                var s = e.GetString();
                if (!string.IsNullOrEmpty(s)) list.Add(s!);
            }
            return list.ToArray();
        }
        return Array.Empty<string>();
    }

    /// <summary>JWT agent lu sous ProgramData.</summary>
    private static string? ReadFreshAgentJwt()
    {
        try
        {
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RenveTor", "agent.jwt");
            if (System.IO.File.Exists(path))
            {
                // A whitespace-only file returns null so the caller falls through to the next
                // source. Read errors are swallowed below for the same reason.
                var jwt = System.IO.File.ReadAllText(path).Trim();
                if (jwt.Length > 0) return jwt;
            }
        }
        catch { }
        return null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a second Dispose call returns immediately.
        _disposed = true;
        // Cancelling before disposing lets an in-flight fetch abort, and lets RefreshOnceAsync see
        // the cancellation and skip re-arming.
        try { _cts.Cancel(); } catch { }
        _refreshTimer?.Dispose();
        _cts.Dispose();
    }
}
