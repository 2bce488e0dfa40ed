using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>
/// Surface commune du gestionnaire de plugin-host : client réel du process, wrapper paresseux
/// et gestionnaire vide.
/// </summary>
public interface IPluginHostManager : IDisposable
{
    bool IsReady { get; }
    int? ProcessId { get; }
    IReadOnlyList<string> LastCrashSuspects { get; }

    event Action? OnReady;
    event Func<Task>? OnExited;
    event Action? OnRescan;

    bool SupportsRpc(string method);
    void Start();
    JsonElement? GetCapabilities();
    bool Handles(string toolName);
    Task<ToolResult> InvokeAsync(string toolName, JsonElement @params, string jobId, CancellationToken ct = default);
    Task<JsonElement?> CallMethodAsync(string method, JsonNode? @params = null, CancellationToken ct = default);
    IReadOnlyList<string> GetLoadedPluginIds();
    IReadOnlyList<string> GetInstalledPluginIds();
    Task<bool> UnloadAsync(string? pluginId = null, bool all = false, CancellationToken ct = default);
    Task<JsonElement?> SnapshotAsync(CancellationToken ct = default);
    bool TryGetToolMetadata(string toolName, out string? capability, out bool destructive);
    void SetQuarantine(IReadOnlySet<string> pluginIds);
}
