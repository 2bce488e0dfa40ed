// TEMPORARY SKELETON (issue 4): replaced by the real client.
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;
namespace RenveTor.Agent;
public sealed class PluginHostClient : IPluginHostManager
{
    public PluginHostClient(string pluginHostExePath, string helperExePath, string pluginsDir, Action<byte[]> onRelayMessage, HelperClient? sharedHelper) { }
    public bool IsReady => false;
    public int? ProcessId => null;
    public IReadOnlyList<string> LastCrashSuspects => Array.Empty<string>();
    public event Action? OnReady;
    public event Func<Task>? OnExited;
    public event Action? OnRescan;
    public bool SupportsRpc(string method) => false;
    public void Start() { }
    public JsonElement? GetCapabilities() => null;
    public bool Handles(string toolName) => false;
    public Task<ToolResult> InvokeAsync(string toolName, JsonElement @params, string jobId, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<JsonElement?> CallMethodAsync(string method, JsonNode? @params = null, CancellationToken ct = default) => Task.FromResult<JsonElement?>(null);
    public IReadOnlyList<string> GetLoadedPluginIds() => Array.Empty<string>();
    public IReadOnlyList<string> GetInstalledPluginIds() => Array.Empty<string>();
    public Task<bool> UnloadAsync(string? pluginId = null, bool all = false, CancellationToken ct = default) => Task.FromResult(false);
    public Task<JsonElement?> SnapshotAsync(CancellationToken ct = default) => Task.FromResult<JsonElement?>(null);
    public bool TryGetToolMetadata(string toolName, out string? capability, out bool destructive) { capability = null; destructive = true; return false; }
    public void SetQuarantine(IReadOnlySet<string> pluginIds) { }
    public void Dispose() { }
}
