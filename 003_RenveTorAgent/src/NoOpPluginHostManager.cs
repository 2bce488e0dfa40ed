using System.Text.Json;
using System.Text.Json.Nodes;

using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>
/// No-op <see cref="IPluginHostManager"/> used by PluginHostManager (agent)
/// when no plugin is present at first use. Returns a failed
/// <see cref="ToolResult"/> with the marker <c>no_plugins_configured</c>
/// for any plugin invocation — the agent never starts the host.
/// </summary>
internal sealed class NoOpPluginHostManager : IPluginHostManager
{
    /// <summary>
    /// Every member returns an empty, null or false result, so callers need no special case when no
    /// plugin is installed.
    /// </summary>
    public bool IsReady => false;
    public int? ProcessId => null;
    public IReadOnlyList<string> LastCrashSuspects => Array.Empty<string>();

    /// <summary>
    /// Subscriptions are dropped because this manager never raises an event.
    /// </summary>
    public event Action? OnReady { add { } remove { } }
    public event Action? OnRescan { add { } remove { } }
    public event Func<Task>? OnExited { add { } remove { } }

    public bool SupportsRpc(string method) => false;
    public void Start() { }
    public JsonElement? GetCapabilities() => null;

    /// <summary>
    /// A failed result carrying the marker lets the caller tell "no plugins" apart from a tool that
    /// failed.
    /// </summary>
    public Task<ToolResult> InvokeAsync(string toolName, JsonElement @params, string jobId, CancellationToken ct = default)
        => Task.FromResult<ToolResult>(new ToolResult(false, null, "no_plugins_configured"));

    public Task<JsonElement?> CallMethodAsync(string method, JsonNode? @params = null, CancellationToken ct = default)
        => Task.FromResult<JsonElement?>(null);

    // Pas de host démarré → aucun plugin chargé, rien à décharger.
    public IReadOnlyList<string> GetLoadedPluginIds() => Array.Empty<string>();
    public IReadOnlyList<string> GetInstalledPluginIds() => Array.Empty<string>();
    public Task<bool> UnloadAsync(string? pluginId = null, bool all = false, CancellationToken ct = default)
        => Task.FromResult(false);
    public Task<JsonElement?> SnapshotAsync(CancellationToken ct = default) => Task.FromResult<JsonElement?>(null);

    public bool Handles(string toolName) => false;
    /// <summary>
    /// Outputs are cleared to match the "unknown tool" answer of the real manager.
    /// </summary>
    public bool TryGetToolMetadata(string toolName, out string? capability, out bool destructive)
    {
        capability = null;
        destructive = false;
        return false;
    }
    public void SetQuarantine(IReadOnlySet<string> pluginIds) { }
    public void Dispose() { }
}
