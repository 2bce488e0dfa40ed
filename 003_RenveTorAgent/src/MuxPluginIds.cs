using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace RenveTor.Agent;

/// <summary>
/// Charge la table numérique MUX PluginId depuis la source .NET de vérité.
/// </summary>
public static class MuxPluginIds
{
    /// <summary>
    /// The resource name must match the manifest name of the embedded JSON, or the first lookup
    /// throws.
    /// </summary>
    private const string ResourceName = "RenveTor.Agent.MuxPluginIds.json";
    /// <summary>
    /// The table is parsed once on first use. In this mode Lazy also caches a load failure, so a
    /// missing or malformed resource throws again on every later call.
    /// </summary>
    private static readonly Lazy<Table> s_table = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);

    public static IReadOnlyDictionary<string, ushort> All => s_table.Value.Ids;

    /// <summary>
    /// Trims and lowercases the name before lookup. Null, blank or unknown names all map to
    /// PluginNone rather than throwing.
    /// </summary>
    public static ushort NumericId(string? pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId))
        {
            return MuxProtocol.PluginNone;
        }

        return s_table.Value.Ids.TryGetValue(pluginId.Trim().ToLowerInvariant(), out var id)
            ? id
            : MuxProtocol.PluginNone;
    }

    /// <summary>
    /// Uses the text before the first underscore as the prefix. For example, "screen_capture" gives
    /// "screen".
    /// </summary>
    public static string? PluginIdForTool(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return null;
        }

        string[] tokens = toolName.Split('_', 2, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        string? prefix = tokens.Length > 0 ? tokens[0].ToLowerInvariant() : null;
        if (string.IsNullOrEmpty(prefix))
        {
            return null;
        }

        var table = s_table.Value;
        // A prefix that is itself a plugin id takes precedence over the alias table.
        if (table.Ids.ContainsKey(prefix))
        {
            return prefix;
        }

        // An alias is honoured only when its target plugin id also exists. Otherwise the result is
        // null.
        return table.ToolPrefixes.TryGetValue(prefix, out string? pluginId) && table.Ids.ContainsKey(pluginId)
            ? pluginId
            : null;
    }

    public static ushort NumericIdForTool(string? toolName)
    {
        return NumericId(PluginIdForTool(toolName));
    }

    private static Table Load()
    {
        using Stream stream = typeof(MuxPluginIds).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Ressource MUX plugin ids absente: " + ResourceName);
        using JsonDocument document = JsonDocument.Parse(stream);

        var ids = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in document.RootElement.GetProperty("plugins").EnumerateObject())
        {
            ushort value = property.Value.GetUInt16();
            // Keys are lowercased so they line up with the normalisation in NumericId. If two keys
            // collide after lowercasing, the later one wins.
            ids[property.Name.ToLowerInvariant()] = value;
        }

        var prefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (document.RootElement.TryGetProperty("toolPrefixes", out JsonElement prefixElement)
            && prefixElement.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in prefixElement.EnumerateObject())
            {
                // Aliases with a null or blank target are skipped, not stored.
                string? pluginId = property.Value.GetString();
                if (!string.IsNullOrWhiteSpace(pluginId))
                {
                    prefixes[property.Name.ToLowerInvariant()] = pluginId.Trim().ToLowerInvariant();
                }
            }
        }

        return new Table(ids, prefixes);
    }

    private sealed record Table(
        IReadOnlyDictionary<string, ushort> Ids,
        IReadOnlyDictionary<string, string> ToolPrefixes);
}
