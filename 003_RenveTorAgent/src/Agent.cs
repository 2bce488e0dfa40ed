using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

// Source-generated serializer context; only the types listed here, plus types reachable from them,
// get compile-time metadata, so a new message type must be added as its own attribute or
// serializing it through this context fails at run time. Camel case applies on both write and
// read, so renaming a C# property changes the wire name. Null properties are left out when
// writing, which means a reader cannot tell an explicit null from an absent field. Closed generic
// envelopes such as ControlEnvelope<T> need one entry per payload type; registering the open
// generic is not enough. JsonElement, JsonNode, JsonObject and object are listed so loosely typed
// fields can round-trip without reflection. Output is compact, one message with no line breaks.
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
[System.Text.Json.Serialization.JsonSerializable(typeof(RpcRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RpcResponse))]
[System.Text.Json.Serialization.JsonSerializable(typeof(VddRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentHeartbeat))]
[System.Text.Json.Serialization.JsonSerializable(typeof(SessionJoinRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(InvokeParams))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DispatchRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ShutdownRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(InputRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(BridgeRequest))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HelperReply))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HelperReplyInner))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HelperReplyError))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HelperReplyInnerError))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PsHostInfo))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HostDependencyReport))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonElement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonObject))]
[System.Text.Json.Serialization.JsonSerializable(typeof(JsonNode))]
[System.Text.Json.Serialization.JsonSerializable(typeof(object))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WebrtcIcePayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WebrtcStatePayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentDependenciesPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PsSessionReplayResultPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RenveTor.Agent.SupportDecisionPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RenveTor.Agent.UnloadResultPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RenveTor.Agent.SnapshotResultPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RenveTor.Agent.PluginResultPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(RenveTor.Agent.TunnelInfoPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PsSessionReplayPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PluginUnloadPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PluginSnapshotPayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PluginInvokePayload))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlEnvelope<ToolResultEnvelopePayload>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ControlEnvelope<PluginAdminResultPayload>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LiveEnvelope<PluginCapabilitiesPayload>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LiveEnvelope<PanelDataPayload>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(LiveEnvelope<PluginJobEventPayload>))]
[System.Text.Json.Serialization.JsonSerializable(typeof(WsEnvelopeBase))]
public partial class AgentJsonContext : System.Text.Json.Serialization.JsonSerializerContext
{
}

/// <summary>
/// Plain value record for one display adapter; record equality compares all three strings.
/// </summary>
public sealed record HostDisplayAdapter(string Name, string Vendor, string DriverVersion);
