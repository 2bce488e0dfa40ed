/*
 * Immutable records for the agent's messages: a VDD command, a heartbeat, a session join, a
 * dispatch call that wraps a tool invocation, and a shutdown call.
 */
using System.Text.Json;

namespace RenveTor.Agent;

/// <summary>
/// Every parameter after Action defaults to null, so a request can carry only Cmd and Action.
/// </summary>
public sealed record VddRequest(
    string Cmd,
    string Action,
    string? SessionId = null,
    string? Resolution = null,
    int? Width = null,
    int? Height = null,
    int? DisplayCount = null,
    string? Platform = null,
    bool? AllowExperimentalArm64Install = null,
    bool? AllowLabMutation = null,
    bool? AllowNonMicrosoftSignedDriverForLab = null);

public sealed record AgentHeartbeat(
    DateTime Ts,
    int Pid,
    DateTime? DispatchBusySinceUtc = null,
    DateTime? WsDisconnectedSinceUtc = null);

public sealed record SessionJoinRequest(
    string Type,
    string Role,
    string SessionCode,
    string Label,
    string Platform);

/// <summary>
/// Params stays a JsonElement rather than a typed record, so arguments of any JSON shape can travel
/// with Tool.
/// </summary>
public sealed record InvokeParams(string Tool, JsonElement Params, string JobId);

public sealed record DispatchRequest(string Id, string Method, InvokeParams Params);

public sealed record ShutdownRequest(string Id, string Method);
