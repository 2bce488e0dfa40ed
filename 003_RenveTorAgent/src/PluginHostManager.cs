namespace RenveTor.Agent;

using System.Text.Json;
using System.Text.Json.Nodes;

using RenveTor.Plugin.Abstractions;

/// <summary>
/// Gestion paresseuse du cycle de vie du plugin-host : l'agent n'instancie le
/// client <see cref="PluginHostClient"/> (et ne lance le process dédié) que si au
/// moins un plugin est présent dans le répertoire des plugins. Sans plugin,
/// l'agent délègue à un gestionnaire vide qui retourne <c>no_plugins_configured</c>
/// sur tout appel d'outil.
///
/// Une fois instancié, le wrapper délègue tous les appels au gestionnaire retenu et
/// transfère les abonnements aux events déjà enregistrés (<c>OnReady</c>,
/// <c>OnExited</c>, <c>OnRescan</c>).
/// </summary>
public sealed class PluginHostManager : IPluginHostManager
{
    private readonly string _pluginsDir;
    private readonly string _pluginHostExePath;
    private readonly string _helperExePath;
    // Client helper partagé, transmis au PluginHostClient ; optionnel (null).
    private readonly HelperClient? _sharedHelper;
    private readonly bool _lazyStart;
    private readonly Action<byte[]> _onRelayMessage;

    private IPluginHostManager? _inner;
    private Action? _pendingReady;
    private Func<Task>? _pendingExited;
    private Action? _pendingRescan;

    private readonly object _initLock = new();

    /// <summary>
    /// <paramref name="lazyStart"/> = true (défaut) ⇒ démarrage conditionné à la
    /// présence d'au moins un plugin ; false ⇒ <c>Start()</c> démarre le gestionnaire
    /// même sans plugin.
    /// </summary>
    public PluginHostManager(
        string pluginHostExePath,
        string helperExePath,
        string pluginsDir,
        Action<byte[]> onRelayMessage,
        HelperClient? sharedHelper,
        bool lazyStart = true)
    {
        _pluginHostExePath = pluginHostExePath;
        _helperExePath = helperExePath;
        _pluginsDir = pluginsDir;
        _onRelayMessage = onRelayMessage;
        _sharedHelper = sharedHelper;
        _lazyStart = lazyStart;
    }

    /// <summary>
    /// Evaluated on every call and never cached, so a plugin directory created after startup is
    /// seen by Handles, TryGetToolMetadata and the next lazy initialization.
    /// </summary>
    private bool HasPlugins
        => Directory.Exists(_pluginsDir) && Directory.EnumerateDirectories(_pluginsDir).Any();

    public bool IsReady => _inner?.IsReady ?? false;

    public int? ProcessId => _inner?.ProcessId;

    public IReadOnlyList<string> LastCrashSuspects
        => _inner?.LastCrashSuspects ?? Array.Empty<string>();

    public event Action? OnReady
    {
        // Before initialization, handlers are buffered in the pending delegates and moved onto the
        // client in EnsureInner; after it, they attach straight to the inner manager. Both go under
        // the init lock, so no handler lands in a pending field EnsureInner has already handed over.
        add { lock (_initLock) { if (_inner != null) _inner.OnReady += value; else _pendingReady += value; } }
        remove { lock (_initLock) { if (_inner != null) _inner.OnReady -= value; else _pendingReady -= value; } }
    }

    public event Func<Task>? OnExited
    {
        add { lock (_initLock) { if (_inner != null) _inner.OnExited += value; else _pendingExited += value; } }
        remove { lock (_initLock) { if (_inner != null) _inner.OnExited -= value; else _pendingExited -= value; } }
    }

    public event Action? OnRescan
    {
        add { lock (_initLock) { if (_inner != null) _inner.OnRescan += value; else _pendingRescan += value; } }
        remove { lock (_initLock) { if (_inner != null) _inner.OnRescan -= value; else _pendingRescan -= value; } }
    }

    public bool SupportsRpc(string method) => _inner?.SupportsRpc(method) ?? false;

    /// <summary>
    /// Double-checked locking: the lock-free read is the fast path, and the second check under the
    /// lock makes sure only one manager is ever created.
    /// </summary>
    private IPluginHostManager EnsureInner()
    {
        if (_inner != null) return _inner;
        lock (_initLock)
        {
            if (_inner != null) return _inner;
            IPluginHostManager impl;
            // The choice is final: if the directory is empty on first use, the no-op manager stays
            // even if plugins are installed later.
            if (HasPlugins)
            {
                var pluginClient = new PluginHostClient(_pluginHostExePath, _helperExePath,
                                                        _pluginsDir, _onRelayMessage,
                                                        _sharedHelper);
                // Pending handlers are handed over and cleared before _inner is published, so none
                // is attached twice. With the no-op path they stay buffered and are never fired.
                if (_pendingReady != null) { pluginClient.OnReady += _pendingReady; _pendingReady = null; }
                if (_pendingExited != null) { pluginClient.OnExited += _pendingExited; _pendingExited = null; }
                if (_pendingRescan != null) { pluginClient.OnRescan += _pendingRescan; _pendingRescan = null; }
                impl = pluginClient;
            }
            else
            {
                impl = new NoOpPluginHostManager();
            }
            // Assigned last, so other threads see _inner only once its events are wired.
            _inner = impl;
            return _inner;
        }
    }

    /// <summary>
    /// With lazyStart false, an empty plugin directory still reaches EnsureInner, which builds and
    /// starts the no-op manager.
    /// </summary>
    public void Start()
    {
        // En mode lazy (_lazyStart) et sans aucun plugin, rien n'est démarré.
        if (!_lazyStart || HasPlugins)
            EnsureInner().Start();
    }

    /// <summary>
    /// These delegating calls create the inner manager on first use even if Start was never called;
    /// without plugins they get no-op answers.
    /// </summary>
    public JsonElement? GetCapabilities() => EnsureInner().GetCapabilities();
    public Task<ToolResult> InvokeAsync(string toolName, JsonElement @params, string jobId, CancellationToken ct = default)
        => EnsureInner().InvokeAsync(toolName, @params, jobId, ct);
    public Task<JsonElement?> CallMethodAsync(string method, JsonNode? @params = null, CancellationToken ct = default)
        => EnsureInner().CallMethodAsync(method, @params, ct);

    public IReadOnlyList<string> GetLoadedPluginIds()
        => EnsureInner().GetLoadedPluginIds();
    public IReadOnlyList<string> GetInstalledPluginIds()
        => EnsureInner().GetInstalledPluginIds();
    public Task<bool> UnloadAsync(string? pluginId = null, bool all = false, CancellationToken ct = default)
        => EnsureInner().UnloadAsync(pluginId, all, ct);
    public Task<JsonElement?> SnapshotAsync(CancellationToken ct = default)
        => EnsureInner().SnapshotAsync(ct);

    /// <summary>
    /// Sans plugin, aucun outil n'est géré et le gestionnaire n'est pas instancié.
    /// </summary>
    public bool Handles(string toolName)
    {
        // HasPlugins is checked first so that a call made while there are no plugins does not
        // create the inner manager.
        return HasPlugins && EnsureInner().Handles(toolName);
    }

    public bool TryGetToolMetadata(string toolName, out string? capability, out bool destructive)
    {
        if (!HasPlugins)
        {
            capability = null;
            destructive = false;
            return false;
        }
        return EnsureInner().TryGetToolMetadata(toolName, out capability, out destructive);
    }

    public void SetQuarantine(IReadOnlySet<string> pluginIds) => EnsureInner().SetQuarantine(pluginIds);

    /// <summary>
    /// If nothing was ever initialized there is nothing to dispose.
    /// </summary>
    public void Dispose()
    {
        _inner?.Dispose();
    }
}
