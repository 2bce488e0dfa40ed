namespace RenveTor.Agent.Shadow;

/// <summary>
/// SessionId stays -1 when built through Ok or Failed; only OkSession records a real session.
/// </summary>
internal sealed record ShadowResult(bool Success, string? ShadowId, string? Error, int SessionId = -1)
{
    public static ShadowResult Ok(string shadowId) => new(true, shadowId, null);
    public static ShadowResult OkSession(string shadowId, int sessionId) => new(true, shadowId, null, sessionId);
    /// <summary>
    /// A failed result always carries a null ShadowId.
    /// </summary>
    public static ShadowResult Failed(string error) => new(false, null, error);
}

/// <summary>
/// Représente une session Windows : utilisateur, état et nom de session.
/// </summary>
internal sealed class InteractiveSession
{
    public int SessionId { get; set; }
    /// <summary>
    /// UserName and DomainName have no initializer and stay null until set, unlike State and
    /// SessionName.
    /// </summary>
    public string UserName { get; set; }
    public string DomainName { get; set; }
    public string State { get; set; } = ""; // active/disconnected/idle/etc
    public string SessionName { get; set; } = ""; // "Console", "RDP-Tcp#N", etc
    public bool IsConsole { get; set; }
}
