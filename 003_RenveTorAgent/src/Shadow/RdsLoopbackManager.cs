using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Shared;

namespace RenveTor.Agent.Shadow;

/// <summary>
/// Loopback RDP : ouvre une session RDS persistante en local via <c>renvetor-rds-client</c>
/// (NOUVELLE session, pas shadow), attend que le client signale la connexion, puis résout le
/// sessionId de cette nouvelle session pour que le screen capture puisse la cibler.
///
/// Chaque shadow actif est indexé par son shadowId ; Stop/Dispose tuent le process client.
/// </summary>
internal sealed class RdsLoopbackManager : IDisposable
{
    private const string RdsClientExeName = "renvetor-rds-client.exe";

    /// <summary>Port TCP sur 127.0.0.1 où le serveur RDS écoute (Classic 3389).</summary>
    internal const int ClassicRdpPort = 3389;

    /// <summary>Timeout sur la première connexion loopback (RDP handshake + TLS + activation).</summary>
    private const int ConnectTimeoutMs = 30_000;

    /// <summary>Timeout pour résoudre la nouvelle session (sondage WTS).</summary>
    private const int ResolveSessionTimeoutMs = 12_000;

    private const int ResolvePollMs = 400;

    private readonly Logger _log;

    /// <summary>shadowId → entrée active (process + identité).</summary>
    private readonly ConcurrentDictionary<string, Entry> _active = new();

    public RdsLoopbackManager(Logger log) => _log = log;

    /// <summary>
    /// Démarre un shadow RDS loopback. Bloque max 30s le temps que le client signale la
    /// connexion. En cas de succès, retourne <c>ok=true + shadowId + sessionId</c>
    /// (sessionId = -1 si la résolution de la session est ambiguë ou a échoué).
    /// </summary>
    public ShadowResult Start(ShadowCredentials creds, int width = 1920, int height = 1080)
    {
        if (string.IsNullOrEmpty(creds.Username) || string.IsNullOrEmpty(creds.Password))
        {
            return ShadowResult.Failed("credential_missing");
        }

        var exePath = ResolveExePath();
        if (exePath is null || !File.Exists(exePath))
        {
            return ShadowResult.Failed("rds_client_introuvable");
        }

        // Enregistrer TOUS les sessionId existants AVANT de spawner, pour ne retenir
        // ensuite que les sessions NOUVELLES.
        var beforeSessionIds = EnumerateSessionIds();

        // Générer le shadowId tôt pour le tracer dans le log.
        var shadowId = $"rds-{Guid.NewGuid():N}";

        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("--addr");
        psi.ArgumentList.Add($"127.0.0.1:{ClassicRdpPort}");
        psi.ArgumentList.Add("--width");
        psi.ArgumentList.Add(width.ToString());
        psi.ArgumentList.Add("--height");
        psi.ArgumentList.Add(height.ToString());

        psi.Environment["RWS_RDS_CLIENT_LOG"] = "warn";

        Process process;
        Entry entry;

        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start a renvoyé null");
        }
        catch (Exception ex)
        {
            _log.Warn($"[rds-loopback] échec spawn renvetor-rds-client.exe: {ex.Message}");
            return ShadowResult.Failed($"spawn_failed:{ex.Message}");
        }

        // SessionId starts at -1 and is only set once resolution has run, so Stop logs -1 for a
        // shadow that never got that far.
        entry = new Entry { Process = process, Username = creds.Username };

        // Enregistre l'entry AVANT d'attendre les events pour permettre Stop externe.
        _active[shadowId] = entry;

        // Attend l'event "connected" sur stdout en mode async avec TaskCompletionSource.
        var connectTcs = new TaskCompletionSource<(bool ok, string? error)>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        process.OutputDataReceived += (_, e) =>
        {
            // A null line means stdout reached end of stream, meaning the client exited; this
            // fails the connect wait at once instead of letting it run to the 30s timeout. Once
            // connected, TrySetResult does nothing.
            if (e.Data is null) { connectTcs.TrySetResult((false, "client_exit_premature")); return; }
            // Lines that are not JSON with a non-empty "event" field are skipped, so plain log
            // output on stdout cannot complete the connect wait.
            if (!TryParseEvent(e.Data, out var ev, out var err)) return;

            switch (ev)
            {
                case "connected":
                    connectTcs.TrySetResult((true, null));
                    break;
                case "error":
                    connectTcs.TrySetResult((false, err ?? "client_error"));
                    break;
                case "disconnected":
                    // Process peut exiter après un disconnect précoce (rare avant connect OK).
                    if (!connectTcs.Task.IsCompleted)
                        connectTcs.TrySetResult((false, "client_disconnected_early"));
                    else
                        _log.Info($"[rds-client] disconnected shadowId={shadowId}");
                    break;
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
                _log.Info($"[rds-client:err] {Truncate(e.Data, 300)}");
        };

        try
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Envoi via stdin : credentials JSON sur 1 ligne (jamais en CLI argv → ps listing).
            var credsJson = JsonSerializer.Serialize(new
            {
                user = creds.Username,
                domain = creds.Domain ?? "",
                password = creds.Password,
            });
            // Credentials travel as one JSON line on stdin after the output readers are attached,
            // so the client's first events cannot be missed. An empty domain is sent as "" rather
            // than null.
            process.StandardInput.WriteLine(credsJson);
            process.StandardInput.Flush();

            // Wait blocks the calling thread for up to ConnectTimeoutMs. On timeout the entry is
            // removed and the whole process tree is killed, so no client outlives a failed Start.
            if (!connectTcs.Task.Wait(ConnectTimeoutMs))
            {
                KillEntry(shadowId);
                return ShadowResult.Failed("connect_timeout");
            }

            // Result cannot block here because the Wait above returned true.
            var (ok, error) = connectTcs.Task.Result;
            if (!ok)
            {
                KillEntry(shadowId);
                return ShadowResult.Failed(error ?? "connect_failed");
            }

            // Résoudre le sessionId NOUVEAU post-connected (vs pré-spawn). Si plusieurs
            // candidats matchent user, on REFUSE la capture plutôt que de prendre le
            // premier match.
            var newSessionId = ResolveNewSession(beforeSessionIds, creds.Username, creds.Domain ?? "");
            // Stored even when it is -1, so Stop logs what resolution returned.
            entry.SessionId = newSessionId;
            if (newSessionId >= 0)
            {
                _log.Info($"[rds-loopback] session RDS active shadowId={shadowId} user={creds.Username} sessionId={newSessionId}");
            }
            else
            {
                _log.Warn($"[rds-loopback] session RDS active mais résolution AMBIGUË shadowId={shadowId} user={creds.Domain}\\{creds.Username} — re-ciblage WSS désactivé (pas de capture aveugle).");
            }

            // Track disconnection inattendue du process pour cleanup.
            process.WaitForExitAsync().ContinueWith(t => KillEntry(shadowId), TaskScheduler.Default);

            // A session that could not be resolved still returns Ok=true with SessionId -1; the
            // caller must check SessionId before capturing.
            return ShadowResult.OkSession(shadowId, newSessionId);
        }
        catch (Exception ex)
        {
            _log.Warn($"[rds-loopback] erreur Start: {ex.Message}");
            KillEntry(shadowId);
            return ShadowResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Arrête un shadow RDS loopback en cours : kill du process client (arbre complet).
    /// Retourne false si le shadowId est inconnu. Idempotent.
    /// </summary>
    public bool Stop(string shadowId)
    {
        // TryRemove makes Stop idempotent: a second call, or a call after KillEntry or the exit
        // continuation, finds nothing and returns false.
        if (!_active.TryRemove(shadowId, out var entry)) return false;

        try
        {
            if (!entry.Process.HasExited)
            {
                // Kill is attempted only on a live process. An exit between the check and Kill
                // surfaces as the exception logged below, and Dispose runs in either case.
                entry.Process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[rds-loopback] stop kill échoué shadowId={shadowId}: {ex.Message}");
        }
        finally
        {
            entry.Process.Dispose();
        }

        _log.Info($"[rds-loopback] stop shadowId={shadowId} user={entry.Username} sessionId={entry.SessionId}");
        return true;
    }

    private void KillEntry(string shadowId)
    {
        // Same removal and kill as Stop, but errors are swallowed and nothing is logged; used on
        // Start's failure paths and when the client exits on its own (no kill then, only Dispose).
        if (_active.TryRemove(shadowId, out var entry))
        {
            try
            {
                if (!entry.Process.HasExited) entry.Process.Kill(entireProcessTree: true);
            }
            catch { }
            entry.Process.Dispose();
        }
    }

    private sealed class Entry
    {
        public required Process Process { get; init; }
        public required string Username { get; init; }
        public int SessionId { get; set; } = -1;
    }

    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    private static string? ResolveExePath()
    {
        var procPath = Process.GetCurrentProcess().MainModule?.FileName;
        // MainModule can be null or unreadable; AppContext.BaseDirectory is then used as the base
        // directory.
        var exeDir = !string.IsNullOrEmpty(procPath) ? Path.GetDirectoryName(procPath)! : AppContext.BaseDirectory;

        if (exeDir is not null)
        {
            // Lookup order: the rds-client subfolder, then next to the agent exe, then the plugin
            // sidecar.
            var p1 = Path.Combine(exeDir, "rds-client", RdsClientExeName);
            if (File.Exists(p1)) return p1;
            var p2 = Path.Combine(exeDir, RdsClientExeName);
            if (File.Exists(p2)) return p2;
        }

        // Plugin sidecar : binaire installé sous
        // <Agent.DataDir>/plugins/rds-client/<version>/agent/renvetor-rds-client.exe.
        var pluginPath = ResolvePluginSidecarPath();
        if (pluginPath is not null) return pluginPath;

        // Fallback ultime : retourner <exeDir>/rds-client/ même s'il n'existe pas
        // (Start renverra rds_client_introuvable).
        return exeDir is not null ? Path.Combine(exeDir, "rds-client", RdsClientExeName) : null;
    }

    private static string? ResolvePluginSidecarPath()
    {
        try
        {
            // Agent writes the plugin via CommonApplicationData\RenveTor\plugins (its own DataDir) —
            // NOT the current user's %APPDATA%. Resolve the same place to find the sidecar, also in a
            // SYSTEM service context.
            var dataDir =
                WindowsRuntimeSettings.GetString("Agent", "RWS_DATA_DIR", "DataDir")?.Trim();
            // An empty or whitespace setting falls back to CommonApplicationData\RenveTor, which
            // does not depend on the calling user.
            if (string.IsNullOrWhiteSpace(dataDir))
            {
                dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "RenveTor");
            }
            var pluginRoot = Path.Combine(dataDir, "plugins", "rds-client");
            if (!Directory.Exists(pluginRoot)) return null;

            var pointerFile = Path.Combine(pluginRoot, ".current-version");
            if (File.Exists(pointerFile))
            {
                // The .current-version file pins a version folder name. If it is empty or the
                // pinned exe is missing, the newest folder is used instead.
                var ver = File.ReadAllText(pointerFile).Trim();
                if (!string.IsNullOrWhiteSpace(ver))
                {
                    var pinned = Path.Combine(pluginRoot, ver, "agent", RdsClientExeName);
                    if (File.Exists(pinned)) return pinned;
                }
            }
            // Fallback : dernière version installée (par LastWriteTimeUtc).
            return Directory.GetDirectories(pluginRoot)
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .Select(dir => Path.Combine(dir, "agent", RdsClientExeName))
                .FirstOrDefault(File.Exists);
        }
        catch { return null; }
    }

    private static bool TryParseEvent(string line, out string ev, out string? error)
    {
        ev = "";
        error = null;
        try
        {
            var node = JsonNode.Parse(line);
            // GetValue<string> throws if "event" is not a JSON string; the catch then treats the
            // line as not an event.
            ev = node?["event"]?.GetValue<string>() ?? "";
            error = node?["error"]?.GetValue<string>();
            return !string.IsNullOrEmpty(ev);
        }
        catch { return false; }
    }

    // ===== WTS P/Invoke =====

    private static readonly IntPtr WTS_CURRENT_SERVER = IntPtr.Zero;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr pWinStationName;
        /// <summary>
        /// The field order and types must follow the native WTS_SESSION_INFO, because SizeOf sets
        /// the stride used to walk the array.
        /// </summary>
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(
        IntPtr hServer, int Reserved, int Version,
        out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr hServer, uint sessionId, int wtsInfoClass,
        out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    private const int WTSUserName = 5;
    private const int WTSDomainName = 7;

    /// <summary>Énumère les sessionId WTS courants.</summary>
    private HashSet<uint> EnumerateSessionIds()
    {
        var ids = new HashSet<uint>();
        if (!OperatingSystem.IsWindows()) return ids;

        // Reserved must be 0 and Version 1. On failure an empty set is returned, so every current
        // session would later count as new.
        if (!WTSEnumerateSessions(WTS_CURRENT_SERVER, 0, 1, out var pInfo, out var count))
            return ids;

        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                // Entries are read by pointer arithmetic across the single native buffer, which is
                // freed once, in the finally.
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(pInfo + i * size);
                ids.Add(info.SessionId);
            }
        }
        finally { WTSFreeMemory(pInfo); }

        return ids;
    }

    /// <summary>Identité d'une session depuis WTSDomainName + WTSUserName.</summary>
    private readonly record struct SessionIdentity(string Domain, string User)
    {
        public bool Matches(string user, string? domain)
        {
            // The user name must match exactly, ignoring case. An empty expected domain accepts
            // any domain, because Start passes "" when no domain is given.
            if (!string.Equals(User, user, StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.IsNullOrEmpty(domain))
                return true;
            return string.Equals(Domain, domain, StringComparison.OrdinalIgnoreCase);
        }
    }

    private static SessionIdentity QuerySessionIdentity(uint sessionId)
    {
        // A failed query yields "" instead of null, so a session whose identity cannot be read
        // fails to match a non-empty username.
        var user = QueryString(sessionId, WTSUserName) ?? "";
        var domain = QueryString(sessionId, WTSDomainName) ?? "";
        return new SessionIdentity { Domain = domain, User = user };
    }

    private static string? QueryString(uint sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER, sessionId, infoClass, out var pBuf, out _))
            return null;
        try { return Marshal.PtrToStringUni(pBuf); }
        finally { WTSFreeMemory(pBuf); }
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr hServer, int sessionId, bool bWait);

    private const int WTSWinStationName = 6;
    private const int WTSConnectState = 8;

    /// <summary>Noms des valeurs de WTS_CONNECTSTATE_CLASS, dans leur ordre.</summary>
    private static readonly string[] ConnectStates =
        ["active", "connected", "connectquery", "shadow", "disconnected", "idle", "listen", "reset", "down", "init"];

    /// <summary>Sessions Windows courantes (WTS) : utilisateur, état et nom de station.</summary>
    public List<InteractiveSession> ListSessions()
    {
        var sessions = new List<InteractiveSession>();
        foreach (var sid in EnumerateSessionIds())
        {
            var identity = QuerySessionIdentity(sid);
            var name = QueryString(sid, WTSWinStationName) ?? "";
            sessions.Add(new InteractiveSession
            {
                SessionId = (int)sid,
                UserName = identity.User,
                DomainName = identity.Domain,
                State = QueryConnectState(sid),
                SessionName = name,
                IsConsole = name.Equals("Console", StringComparison.OrdinalIgnoreCase),
            });
        }
        return sessions;
    }

    private static string QueryConnectState(uint sessionId)
    {
        if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER, sessionId, WTSConnectState, out var pBuf, out _))
            return "";
        try
        {
            var state = Marshal.ReadInt32(pBuf);
            return state >= 0 && state < ConnectStates.Length ? ConnectStates[state] : state.ToString();
        }
        finally { WTSFreeMemory(pBuf); }
    }

    /// <summary>Ferme (logoff) une session Windows, sans attendre la fin de la fermeture.</summary>
    public bool LogoffSession(int sessionId) => WTSLogoffSession(WTS_CURRENT_SERVER, sessionId, false);

    /// <summary>
    /// Résolution du sessionId RDS shadow : cherche, jusqu'au timeout, une session NOUVELLE
    /// (absente avant le spawn) dont l'identité correspond à l'utilisateur attendu.
    /// Plusieurs candidats → ambigu, on refuse la capture (-1) plutôt que de viser le
    /// mauvais desktop.
    /// </summary>
    private int ResolveNewSession(HashSet<uint> before, string username, string domain)
    {
        // Off Windows there is nothing to query, so it returns -1 at once without waiting out the
        // timeout.
        if (!OperatingSystem.IsWindows()) return -1;

        // Polls every 400 ms for up to 12 s, so about 30 passes. The deadline is checked after
        // each enumeration, so one pass always runs even if the timeout has already passed.
        var deadline = DateTime.UtcNow.AddMilliseconds(ResolveSessionTimeoutMs);

        while (true)
        {
            var now = EnumerateSessionIds();

            // Nouvelles sessions qui matchent user identity.
            var newMatches = new List<int>();
            foreach (var sid in now)
            {
                // Only sessions absent before the spawn are candidates, so an existing session of
                // the same user is never targeted.
                if (before.Contains(sid)) continue;
                var identity = QuerySessionIdentity(sid);
                if (identity.Matches(username, domain))
                {
                    // The uint session id is cast to int for the result; -1 is kept for
                    // "unresolved".
                    newMatches.Add((int)sid);
                }
            }

            if (newMatches.Count == 1)
            {
                return newMatches[0];
            }

            // Returns -1 on the first pass that sees two matches, without waiting for the count to
            // drop back to one.
            if (newMatches.Count > 1)
            {
                // Plusieurs candidats. Préférer refuser plutôt que de viser un mauvais.
                return -1;
            }

            if (DateTime.UtcNow >= deadline) return -1;
            Thread.Sleep(ResolvePollMs);
        }
    }

    public void Dispose()
    {
        // The keys are copied first because Stop removes entries from the dictionary during the
        // loop.
        foreach (var key in _active.Keys.ToArray())
        {
            Stop(key);
        }
    }
}
