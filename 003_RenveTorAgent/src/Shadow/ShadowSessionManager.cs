using System.Collections.Concurrent;

namespace RenveTor.Agent.Shadow;

/// <summary>
/// Shadow d'une session Windows : le Helper de capture est relancé dans la session visée (comme
/// rds:select_session) ; Stop le relance dans la session qu'il occupait avant.
///
/// Chaque shadow est indexé par son shadowId ; un shadow loopback RDS garde celui de
/// RdsLoopbackManager, si bien qu'un même Stop(shadowId) arrête les deux.
/// </summary>
internal sealed class ShadowSessionManager : IDisposable
{
    private readonly HelperClient _helper;
    private readonly RdsLoopbackManager _rds;
    private readonly Logger _log;

    /// <summary>shadowId → session du Helper avant le shadow.</summary>
    private readonly ConcurrentDictionary<string, uint> _previousSession = new();

    public ShadowSessionManager(HelperClient helper, RdsLoopbackManager rds, Logger log)
    {
        _helper = helper;
        _rds = rds;
        _log = log;
    }

    /// <summary>
    /// Shadow de la session demandée, ou à défaut de la session active (console d'abord).
    /// </summary>
    public ShadowResult Start(int? sessionId)
    {
        var sessions = _rds.ListSessions();
        var target = sessionId is { } id
            ? sessions.FirstOrDefault(s => s.SessionId == id)
            : sessions.Where(s => s.State == "active").OrderByDescending(s => s.IsConsole).FirstOrDefault();
        if (target is null) return ShadowResult.Failed("session_introuvable");
        return Attach($"shadow-{Guid.NewGuid():N}", target.SessionId);
    }

    /// <summary>
    /// La capture suit la nouvelle session d'un shadow loopback RDS quand elle a été résolue ;
    /// sinon (SessionId -1) rien n'est re-ciblé. Le résultat du loopback est rendu tel quel.
    /// </summary>
    public ShadowResult Follow(ShadowResult loopback)
    {
        if (loopback.Success && loopback.SessionId >= 0)
        {
            var attached = Attach(loopback.ShadowId!, loopback.SessionId);
            if (!attached.Success) _log.Warn($"[shadow] capture non re-ciblée shadowId={loopback.ShadowId}: {attached.Error}");
        }
        return loopback;
    }

    private ShadowResult Attach(string shadowId, int sessionId)
    {
        var previous = _helper.ActiveSessionId;
        if (!_helper.RestartInSession((uint)sessionId)) return ShadowResult.Failed("helper_restart_failed");
        _previousSession[shadowId] = previous;
        _log.Info($"[shadow] start shadowId={shadowId} session={sessionId} (Helper venait de {previous})");
        return ShadowResult.OkSession(shadowId, sessionId);
    }

    /// <summary>Retourne false si le shadowId est inconnu. Idempotent.</summary>
    public bool Stop(string shadowId)
    {
        if (!_previousSession.TryRemove(shadowId, out var previous)) return false;
        var restored = _helper.RestartInSession(previous);
        _log.Info($"[shadow] stop shadowId={shadowId} → Helper session {previous} restored={restored}");
        return true;
    }

    public void Dispose()
    {
        foreach (var key in _previousSession.Keys.ToArray()) Stop(key);
    }
}
