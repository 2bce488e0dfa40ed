/*
 * Builds the JSON message envelopes sent over the websocket link. Generic envelopes carry a typed
 * payload under "payload", and two sealed variants fix the delivery class and drop policy for the
 * control and live families. The WsMessages factories pair each payload record with a type and op
 * string. For request- or job-scoped messages, they reuse the request or job id as the envelope
 * id. LiveJobEvent flattens an arbitrary payload into one dictionary next to plugin and job
 * metadata, and Relay wraps any envelope under a "relay" key.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenveTor.Plugin.Abstractions;

public abstract record WsEnvelope<TPayload> : WsEnvelopeBase
{
    [JsonPropertyName("payload")]
    public TPayload Payload { get; init; } = default!;
}

public sealed record ControlEnvelope<TPayload> : WsEnvelope<TPayload>
{
    /// <summary>
    /// Every control envelope gets the "control" family, the "must_deliver" class and the "never"
    /// drop policy, whatever the caller passes.
    /// </summary>
    public ControlEnvelope(string type, string op, TPayload payload, string? id = null)
    {
        Family = "control";
        Type = type;
        Op = op;
        Id = id;
        Payload = payload;
        DeliveryClass = "must_deliver";
        DropPolicy = "never";
    }
}

public sealed record LiveEnvelope<TPayload> : WsEnvelope<TPayload>
{
    /// <summary>
    /// Live envelopes differ from control ones only in the family, the "ordered" class and the
    /// "backpressure" drop policy.
    /// </summary>
    public LiveEnvelope(string type, string op, TPayload payload, string? id = null)
    {
        Family = "live";
        Type = type;
        Op = op;
        Id = id;
        Payload = payload;
        DeliveryClass = "ordered";
        DropPolicy = "backpressure";
    }
}

/// <summary>
/// Relay is typed as object, so System.Text.Json writes the runtime envelope's members rather than
/// an empty object.
/// </summary>
public sealed record RelayFrame(
    [property: JsonPropertyName("relay")]
    object Relay);

public sealed record ToolResultEnvelopePayload(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("tool")] string Tool,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("result")] object? Result,
    [property: JsonPropertyName("error")] string? Error);

public sealed record PluginAdminResultPayload(
    [property: JsonPropertyName("requestId")] string RequestId,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("result")] object? Result,
    [property: JsonPropertyName("error")] string? Error);

public sealed record PluginCapabilitiesPayload(
    [property: JsonPropertyName("capabilities")] object Capabilities);

public sealed record PluginJobEventPayload(
    [property: JsonPropertyName("pluginId")] string PluginId,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("seq")] int Seq,
    [property: JsonPropertyName("event")] object Event);

public sealed record PanelDataPayload(
    [property: JsonPropertyName("topic")] string Topic,
    [property: JsonPropertyName("data")] object? Data);

public static class WsMessages
{
    public static ControlEnvelope<ToolResultEnvelopePayload> ToolResult(
        string requestId,
        string tool,
        bool ok,
        object? result,
        string? error)
    {
        // The request id is written twice, as the envelope id and inside the payload.
        return new ControlEnvelope<ToolResultEnvelopePayload>(
            "tool",
            "result",
            new ToolResultEnvelopePayload(requestId, tool, ok, result, error),
            id: requestId);
    }

    public static ControlEnvelope<PluginAdminResultPayload> PluginAdminResult(
        string op,
        string requestId,
        bool ok,
        object? result,
        string? error)
    {
        // Unlike ToolResult, the op comes from the caller, while the type is always "plugin".
        return new ControlEnvelope<PluginAdminResultPayload>(
            "plugin",
            op,
            new PluginAdminResultPayload(requestId, ok, result, error),
            id: requestId);
    }

    public static LiveEnvelope<PluginCapabilitiesPayload> PluginCapabilities(object capabilities)
    {
        // No id is passed, so capability broadcasts have a null envelope id.
        return new LiveEnvelope<PluginCapabilitiesPayload>(
            "plugin",
            "capabilities",
            new PluginCapabilitiesPayload(capabilities));
    }

    public static LiveEnvelope<PluginJobEventPayload> PluginJobEvent(
        string pluginId,
        string jobId,
        int seq,
        object @event)
    {
        // The job id becomes the envelope id, and seq travels only inside the payload.
        return new LiveEnvelope<PluginJobEventPayload>(
            "plugin",
            "job.event",
            new PluginJobEventPayload(pluginId, jobId, seq, @event),
            id: jobId);
    }

    /// <summary>
    /// The trim and AOT attributes flag the reflection-based serialization of an arbitrary payload,
    /// and they pass that warning on to every caller.
    /// </summary>
    [RequiresUnreferencedCode("PluginHost/Worker only — not used in AOT Agent.")]
    [RequiresDynamicCode("PluginHost/Worker only — not used in AOT Agent.")]
    public static LiveEnvelope<IReadOnlyDictionary<string, object?>> LiveJobEvent(
        string type,
        string op,
        string pluginId,
        string jobId,
        int seq,
        object payload)
    {
        return new LiveEnvelope<IReadOnlyDictionary<string, object?>>(
            type,
            op,
            MergeJobPayload(pluginId, jobId, seq, payload),
            id: jobId);
    }

    public static LiveEnvelope<PanelDataPayload> PanelData(string topic, object? data)
    {
        return new LiveEnvelope<PanelDataPayload>(
            "panel",
            "data",
            new PanelDataPayload(topic, data));
    }

    public static RelayFrame Relay(WsEnvelopeBase envelope) => new(envelope);

    [RequiresUnreferencedCode("PluginHost/Worker only — not used in AOT Agent.")]
    [RequiresDynamicCode("PluginHost/Worker only — not used in AOT Agent.")]
    private static IReadOnlyDictionary<string, object?> MergeJobPayload(
        string pluginId,
        string jobId,
        int seq,
        object payload)
    {
        // The metadata is added first, so a payload property named pluginId, jobId or seq
        // overwrites it.
        var meta = new Dictionary<string, object?>
        {
            ["pluginId"] = pluginId,
            ["jobId"] = jobId,
            ["seq"] = seq
        };
        // Any payload is first turned into a JsonElement, so anonymous objects and records are
        // flattened the same way.
        var body = JsonSerializer.SerializeToElement(payload);
        if (body.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in body.EnumerateObject())
            {
                // For example, jobId "j1", seq 3 and payload { pct = 50 } give { pluginId, jobId:
                // "j1", seq: 3, pct: 50 }.
                meta[prop.Name] = prop.Value.Clone();
            }
        }
        else
        {
            // Non-object payloads such as 5, a string or an array are kept whole under "value",
            // giving { pluginId, jobId, seq, value: 5 }.
            meta["value"] = body.Clone();
        }
        return meta;
    }
}
