using System.Buffers.Binary;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

public sealed record InputRequest(string Method, JsonNode Params);
public sealed record PsHostInfo(int Port, string Path);
public sealed record BridgeRequest(string Id, string Method, JsonNode Params);
/// <summary>
/// The trailing underscore keeps this property from sharing the enclosing record's name, which C#
/// forbids for a member; any JSON name mapping is not set here.
/// </summary>
public sealed record HelperReply(HelperReplyInner HelperReply_);
public sealed record HelperReplyInner(string Id, object Result);
public sealed record HelperReplyError(HelperReplyInnerError HelperReply_);
public sealed record HelperReplyInnerError(string Id, string Error);
/// <summary>
/// Candidate stays a JsonElement so the ICE candidate is passed on with its original JSON shape.
/// </summary>
public sealed record WebrtcIcePayload(string Type, string OperatorId, JsonElement Candidate, bool FromBridge);
public sealed record WebrtcStatePayload(string Type, string OperatorId, string State);
public sealed record AgentDependenciesPayload(string Type, object Report);
