using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent
{
    // Source-generated JSON context for the Agent.
    //
    // Every WebSocket payload type that gets serialized or deserialized must
    // appear here so the generator can emit its metadata at compile time.
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false)]

    // RpcRequest / DispatchRequest / ShutdownRequest are the WebSocket inbound
    // (server→agent) shapes the agent deserializes from JSON.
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
    // Helper-reply parsing types.
    [JsonSerializable(typeof(HelperReply))]
    [JsonSerializable(typeof(HelperReplyInner))]
    [JsonSerializable(typeof(HelperReplyError))]
    [JsonSerializable(typeof(HelperReplyInnerError))]
    // PsHostInfo is built through its parameterized constructor (Port, Path).
    [JsonSerializable(typeof(PsHostInfo))]
    [JsonSerializable(typeof(HostDependencyReport))]
    // JsonElement / JsonNode show up as field types and command payloads.
    [JsonSerializable(typeof(JsonElement))]
    [JsonSerializable(typeof(JsonObject))]
    [JsonSerializable(typeof(JsonNode))]
    [JsonSerializable(typeof(object))]

    // Message payloads the agent sends or receives.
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

    // Plugin control and live envelopes; each closed generic needs its own
    // [JsonSerializable] entry.
    [JsonSerializable(typeof(ControlEnvelope<ToolResultEnvelopePayload>))]
    [JsonSerializable(typeof(ControlEnvelope<PluginAdminResultPayload>))]
    [JsonSerializable(typeof(LiveEnvelope<PluginCapabilitiesPayload>))]
    [JsonSerializable(typeof(LiveEnvelope<PanelDataPayload>))]
    [JsonSerializable(typeof(LiveEnvelope<PluginJobEventPayload>))]
    // WsEnvelopeBase is also deserialized into directly for a header peek.
    [JsonSerializable(typeof(WsEnvelopeBase))]
    public partial class AgentJsonContext : JsonSerializerContext { }
}
