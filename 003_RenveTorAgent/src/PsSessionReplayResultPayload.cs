namespace RenveTor.Agent;

/// <summary>
/// Replay result; Error, SessionId, Data and TotalLines are nullable, so each may be absent.
/// </summary>
public sealed record PsSessionReplayResultPayload(
    string Type,
    string RequestId,
    bool Ok,
    string? Error,
    string? SessionId,
    string? Data,
    int? TotalLines);
