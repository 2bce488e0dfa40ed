using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

// Source-generated JSON context.  Keeps trim/AOT support.
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    WriteIndented = false)]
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
[JsonSerializable(typeof(RenveTor.Management.Cim.ProxyCredentialProcessResult))]
// Document / library types used at runtime
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(JsonObject))]
[JsonSerializable(typeof(JsonNode))]
[JsonSerializable(typeof(object))]
// Typed data payloads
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
public partial class AgentJsonContext : JsonSerializerContext;
