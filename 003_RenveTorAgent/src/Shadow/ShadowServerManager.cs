namespace RenveTor.Agent.Shadow;

/// <summary>
/// Sert un shadow demandé par l'opérateur (rds:shadow_start, unattended:request_access) et dit
/// sous quel mode il est servi (rds:shadow_mode) :
///   - identifiants fournis → nouvelle session RDS en loopback, mode "rds", port RDP local ;
///     la capture suit la session résolue ;
///   - sinon → session Windows existante, mode "session", sans port.
/// Un échec est servi en mode "none".
/// </summary>
internal sealed class ShadowServerManager : IDisposable
{
    private readonly RdsLoopbackManager _rds;
    private readonly ShadowSessionManager _sessions;

    public ShadowServerManager(RdsLoopbackManager rds, ShadowSessionManager sessions)
    {
        _rds = rds;
        _sessions = sessions;
    }

    public (ShadowResult Result, string Mode, int Port) Start(ShadowCredentials creds, int? sessionId, int width, int height)
    {
        try
        {
            if (string.IsNullOrEmpty(creds.Username))
            {
                var session = _sessions.Start(sessionId);
                return (session, session.Success ? "session" : "none", 0);
            }
            var rds = _sessions.Follow(_rds.Start(creds, width, height));
            return (rds, rds.Success ? "rds" : "none", rds.Success ? RdsLoopbackManager.ClassicRdpPort : 0);
        }
        finally
        {
            creds.Clear();
        }
    }

    /// <summary>Arrête la session suivie et le loopback du shadow ; false si aucun ne le connaît.</summary>
    public bool Stop(string shadowId) => _sessions.Stop(shadowId) | _rds.Stop(shadowId);

    /// <summary>Les shadows appartiennent aux deux managers, que le routeur libère lui-même.</summary>
    public void Dispose() { }
}
