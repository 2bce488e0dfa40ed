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

/// <summary>
/// Body of ps:session:replay / cli:session:replay; SinceSeq absent means the whole history.
/// </summary>
public sealed record PsSessionReplayPayload(
    string RequestId,
    string SessionId,
    long? SinceSeq);

/// <summary>
/// Body of control:plugin:unload: one PluginId, or All.
/// </summary>
public sealed record PluginUnloadPayload(
    string? RequestId,
    string? PluginId,
    bool All,
    bool Force);

public sealed record PluginSnapshotPayload(
    string? RequestId);

/// <summary>
/// Body of control:tool:request: the tool, its parameters and the request id its result carries.
/// </summary>
public sealed record PluginInvokePayload(
    string RequestId,
    string Tool,
    System.Text.Json.JsonElement Params);
