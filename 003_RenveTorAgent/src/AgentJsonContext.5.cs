using System.Text.Json.Serialization;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

// Only the types listed below get compile-time serialization metadata, so a type reaching the
// serializer through this context without its own attribute, or nested inside a listed one, fails
// at run time. That matters when reflection-based serialization is unavailable, as under trimming
// or native AOT. Each closed generic envelope needs its own entry, so adding a new payload to
// ControlEnvelope or LiveEnvelope means adding that exact combination here. With WhenWritingNull,
// null members are omitted from output, so readers must treat a missing property as null.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
[JsonSerializable(typeof(RpcRequest))]
[JsonSerializable(typeof(RpcResponse))]
[JsonSerializable(typeof(VddRequest))]
[JsonSerializable(typeof(AgentHeartbeat))]
[JsonSerializable(typeof(SessionJoinRequest))]
[JsonSerializable(typeof(InvokeParams))]
[JsonSerializable(typeof(DispatchRequest))]
[JsonSerializable(typeof(ShutdownRequest))]
[JsonSerializable(typeof(InputRequest))]
[JsonSerializable(typeof(BridgeRequest))]
[JsonSerializable(typeof(HelperReply))]
[JsonSerializable(typeof(HelperReplyInner))]
[JsonSerializable(typeof(HelperReplyError))]
[JsonSerializable(typeof(HelperReplyInnerError))]
[JsonSerializable(typeof(PsHostInfo))]
[JsonSerializable(typeof(HostDependencyReport))]
// generic JSON element fallbacks
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonObject))]
[JsonSerializable(typeof(System.Text.Json.Nodes.JsonNode))]
[JsonSerializable(typeof(object))]
[JsonSerializable(typeof(WebrtcIcePayload))]
[JsonSerializable(typeof(WebrtcStatePayload))]
[JsonSerializable(typeof(AgentDependenciesPayload))]
[JsonSerializable(typeof(PsSessionReplayResultPayload))]
[JsonSerializable(typeof(SupportDecisionPayload))]
[JsonSerializable(typeof(UnloadResultPayload))]
[JsonSerializable(typeof(SnapshotResultPayload))]
[JsonSerializable(typeof(PluginResultPayload))]
[JsonSerializable(typeof(TunnelInfoPayload))]
[JsonSerializable(typeof(PsSessionReplayPayload))]
[JsonSerializable(typeof(PluginUnloadPayload))]
[JsonSerializable(typeof(PluginSnapshotPayload))]
[JsonSerializable(typeof(PluginInvokePayload))]
[JsonSerializable(typeof(ControlEnvelope<ToolResultEnvelopePayload>))]
[JsonSerializable(typeof(ControlEnvelope<PluginAdminResultPayload>))]
[JsonSerializable(typeof(LiveEnvelope<PluginCapabilitiesPayload>))]
[JsonSerializable(typeof(LiveEnvelope<PanelDataPayload>))]
[JsonSerializable(typeof(LiveEnvelope<PluginJobEventPayload>))]
[JsonSerializable(typeof(WsEnvelopeBase))]
public partial class AgentJsonContext : JsonSerializerContext
{
}
