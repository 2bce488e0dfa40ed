using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>Dispatcher des appels JSON-RPC ws/call vers le plugin correspondant.</summary>
public sealed class ToolDispatcher
{
    private readonly BuiltinTools _builtins;
    private readonly IPluginHostManager _pluginHost;
    private readonly PsHostClient? _psHost;
    private readonly Logger _log = Logger.Instance;

    public ToolDispatcher(
        BuiltinTools builtins,
        IPluginHostManager pluginHost,
        PsHostClient? psHost = null)
    {
        _builtins = builtins;
        _pluginHost = pluginHost;
        _psHost = psHost;
    }

    public async Task<ToolResult> ExecuteAsync(string toolName, JsonElement @params, string requestId)
    {
        // Plugins are tried first, so a plugin can take over a builtin name; a null result falls
        // through to the builtins.
        if (_pluginHost.Handles(toolName))
        {
            _log.Info($"[dispatcher] Plugin : {toolName} (req={requestId})");
            var res = await _pluginHost.InvokeAsync(toolName, @params, requestId).ConfigureAwait(false);
            if (res != null) return res;
        }

        // Sessions PowerShell (powershell_session_*) : servies par le PowerShellHost quand il est prêt.
        if (_psHost?.IsReady == true && toolName.StartsWith("powershell_session_", StringComparison.OrdinalIgnoreCase))
        {
            _log.Info($"[dispatcher] PowerShellHost : {toolName} (req={requestId})");
            // Une réponse error lève ; l'appelant en fait un résultat ok:false.
            var res = await _psHost.CallAsync(toolName, @params.ValueKind == JsonValueKind.Object ? JsonObject.Create(@params) : null).ConfigureAwait(false);
            return new ToolResult(true, res, null);
        }

        if (BuiltinTools.ToolNames.Contains(toolName))
        {
            _log.Info($"[dispatcher] Builtin : {toolName} (req={requestId})");
            var res = await _builtins.ExecuteAsync(toolName, @params).ConfigureAwait(false);
            if (res != null) return res;
        }

        // Reached also when a handler returned null, not only for unknown names.
        _log.Warn($"[dispatcher] Outil inconnu : {toolName}");
        return new ToolResult(false, null, $"Outil inconnu : {toolName}");
    }
}
