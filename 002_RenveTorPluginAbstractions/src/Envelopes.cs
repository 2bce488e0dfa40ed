using System.Text.Json.Serialization;

namespace RenveTor.Plugin.Abstractions;

/// <summary>
/// Header of an AgentSocket v1 frame; deserialized on its own to read a frame's routing fields.
/// </summary>
public record WsEnvelopeBase
{
    [JsonPropertyName("v")]
    public int V { get; init; } = 1;

    [JsonPropertyName("family")]
    public string Family { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("op")]
    public string Op { get; set; } = "";

    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("deliveryClass")]
    public string? DeliveryClass { get; set; }

    [JsonPropertyName("dropPolicy")]
    public string? DropPolicy { get; set; }
}

public sealed record ToolResult(bool Ok, object? Result, string? Error);

/// <summary>
/// Per-call context the plug-in host passes to a tool handler.
/// </summary>
public sealed class ToolContext
{
}
