namespace RenveTor.Agent;

/// <summary>
/// Carries no request id, so it cannot be matched to a specific request.
/// </summary>
public sealed record SupportDecisionPayload(
    string Type,
    bool Approved);

/// <summary>
/// Result is object, so its shape is not fixed here.
/// </summary>
public sealed record UnloadResultPayload(
    string Type,
    string RequestId,
    bool Ok,
    object? Result,
    string? Error);

public sealed record SnapshotResultPayload(
    string Type,
    string RequestId,
    bool Ok,
    object? Result,
    string? Error);

/// <summary>
/// Unlike the other results, this also names the Tool it came from.
/// </summary>
public sealed record PluginResultPayload(
    string Type,
    string RequestId,
    string Tool,
    bool Ok,
    object? Result,
    string? Error);
