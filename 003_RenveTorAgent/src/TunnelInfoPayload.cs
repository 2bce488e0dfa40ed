namespace RenveTor.Agent;

/// <summary>
/// Info is non-nullable, with no Ok flag or Error.
/// </summary>
public sealed record TunnelInfoPayload(
    string Type,
    string RequestId,
    string Info);
