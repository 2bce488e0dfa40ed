/*
 * Shrinks a tool result into a smaller JSON shape, but only when the call's parameters carry the
 * compaction flag and the serialized result reaches a size threshold. CompactIfRequested turns the
 * result into a JsonNode and picks an event-log shape for tools whose name starts with "events_",
 * or a generic shape for all other tools. Both shapes keep listed scalar fields, the first rows of
 * known arrays and shortened string previews. If that is still over the size limit, it becomes a
 * key summary plus a truncated preview, and the original result comes back whenever the compact
 * form is not strictly shorter.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// Optional post-receive filter for tool output.
///
/// Large tool results are expensive in tokens and context, and for expert-only
/// diagnostics (logs, packages, process/venv lists, raw CLI output) the agent
/// usually only needs the top rows or a filtered summary. This adapter keeps the
/// existing user decision flow untouched: ordinary receive still returns full
/// output, while callers can explicitly request a compact receive result.
/// </summary>
internal static class ToolResultCompactor
{
    /// <summary>
    /// The tuning options share the "__rwsCompact" prefix, so StripRequestFlag removes them
    /// together with this flag.
    /// </summary>
    public const string RequestFlag = "__rwsCompactOutput";

    /// <summary>
    /// Results whose serialized JSON is shorter than this come back unchanged; a caller can
    /// override it via __rwsCompactThresholdChars, clamped to 1000–500000.
    /// </summary>
    private const int DefaultThresholdChars = 12000;
    private const int DefaultMaxChars = 8000;
    private const int DefaultMaxRows = 40;
    private const int StringPreviewChars = 700;

    public static bool IsRequested(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty(RequestFlag, out var flag))
            return false;

        // Only JSON true or a string that bool.TryParse reads as true (such as "True") counts;
        // false, numbers and other strings leave compaction off.
        return flag.ValueKind == JsonValueKind.True ||
               (flag.ValueKind == JsonValueKind.String &&
                bool.TryParse(flag.GetString(), out var b) && b);
    }

    public static JsonElement StripRequestFlag(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty(RequestFlag, out _))
            return parameters;

        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            foreach (var prop in parameters.EnumerateObject())
            {
                // Ordinal match, so only the exact-case prefix is dropped; every other property is
                // written through unchanged.
                if (prop.Name.StartsWith("__rwsCompact", StringComparison.Ordinal)) continue;
                prop.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        return JsonSerializer.Deserialize(ms.ToArray(), AgentJsonContext.Default.JsonElement);
    }

    public static object CompactIfRequested(string tool, object result, JsonElement originalParams)
    {
        // A missing flag or a null result means the result is returned as received.
        if (!IsRequested(originalParams) || result == null) return result;

        var node = ToJsonNode(result);
        // ToJsonNode yields null when the result cannot be converted, and the original result is
        // then kept.
        if (node == null) return result;

        var originalJson = JsonString(node);
        var thresholdChars = ReadInt(originalParams, "__rwsCompactThresholdChars",
            DefaultThresholdChars, min: 1000, max: 500_000);
        // With defaults, a result that serializes to 9000 characters is below 12000 and is
        // returned as is.
        if (originalJson.Length < thresholdChars) return result;

        var maxChars = ReadInt(originalParams, "__rwsCompactMaxChars",
            DefaultMaxChars, min: 2000, max: 100_000);
        var maxRows = ReadInt(originalParams, "__rwsCompactMaxRows",
            DefaultMaxRows, min: 5, max: 500);

        JsonNode compact;
        if (tool.StartsWith("events_", StringComparison.OrdinalIgnoreCase))
        {
            compact = CompactEventViewer(node, maxRows);
        }
        else
        {
            compact = CompactGeneric(node, maxRows);
        }

        var compactJson = JsonString(compact);
        // Example: a compact form of 9500 characters with the default limit of 8000 becomes a
        // summary of the original plus the first 8000 characters and a truncation marker.
        if (compactJson.Length > maxChars)
        {
            compact = new JsonObject
            {
                ["summary"] = BuildSummary(node),
                ["preview"] = Truncate(compactJson, maxChars),
            };
        }

        var finalJson = JsonString(compact);
        // Compaction adds wrapper fields, so for results just over the threshold the compact form
        // can be longer; the original is then preferred.
        if (finalJson.Length >= originalJson.Length)
            return result;

        // filterName repeats the prefix test above, so it always names the shape that was actually
        // built.
        return new JsonObject
        {
            ["compacted"] = true,
            ["filterName"] = tool.StartsWith("events_", StringComparison.OrdinalIgnoreCase)
                ? "eventviewer.receive-filter"
                : "generic.receive-filter",
            ["originalChars"] = originalJson.Length,
            ["keptChars"] = finalJson.Length,
            ["result"] = compact,
        };
    }

    private static JsonNode? ToJsonNode(object value)
    {
        try
        {
            // Cloning gives a node independent of the caller's tree.
            if (value is JsonNode node) return node.DeepClone();
            if (value is JsonElement element)
                return JsonNode.Parse(element.GetRawText());
            // Any serialization failure lands in the catch and gives null.
            return JsonSerializer.SerializeToNode(value, AgentJsonContext.Default.Object);
        }
        catch { return null; }
    }

    /// <summary>
    /// A null node counts as the four-character literal "null" in size comparisons.
    /// </summary>
    private static string JsonString(JsonNode? node)
        => node == null
            ? "null"
            : JsonSerializer.Serialize(node, AgentJsonContext.Default.JsonNode);

    private static JsonNode CompactEventViewer(JsonNode root, int maxRows)
    {
        // Only object roots have the named event fields; arrays and scalars use the generic shape.
        if (root is not JsonObject obj)
            return CompactGeneric(root, maxRows);

        var result = CopyScalars(obj, new[] {
            "channel", "channels", "q", "groupBy", "limit", "returned",
            "total", "scanned", "truncated", "scanCap", "cached", "incremental",
            "incrementalAdded", "nextCursor", "recordId", "eventId", "level",
            "levelName", "provider", "machineName", "processId", "threadId",
            "timeMs", "task", "opcode" });

        if (TryGetArray(obj, "rows", out var rows))
        {
            result["rows"] = CompactRows(rows, maxRows, CompactEventRow);
            result["rowsOriginal"] = rows.Count;
            // Example: 100 rows with maxRows 40 gives rowsOriginal 100 and rowsKept 40.
            result["rowsKept"] = Math.Min(rows.Count, maxRows);
        }
        if (TryGetArray(obj, "events", out var events))
        {
            result["events"] = CompactRows(events, maxRows, CompactEventRow);
            result["eventsOriginal"] = events.Count;
            result["eventsKept"] = Math.Min(events.Count, maxRows);
        }

        // These previews flatten line endings to spaces and add an OriginalChars count when the
        // text was cut.
        CopyStringPreview(obj, result, "message", StringPreviewChars);
        CopyStringPreview(obj, result, "description", StringPreviewChars);
        CopyStringPreview(obj, result, "xml", StringPreviewChars);
        CopyStringPreview(obj, result, "xpath", 500);

        // An object with none of the known event fields falls back to the generic shape.
        return result.Count == 0 ? CompactGeneric(root, maxRows) : result;
    }

    private static JsonNode CompactGeneric(JsonNode root, int maxRows)
    {
        if (root is JsonArray values)
        {
            return new JsonObject
            {
                ["itemsOriginal"] = values.Count,
                ["itemsKept"] = Math.Min(values.Count, maxRows),
                ["items"] = CompactRows(values, maxRows, CompactGenericRow),
            };
        }

        if (root is not JsonObject obj)
        {
            // A scalar root is cut at DefaultMaxChars whatever maxChars is; the size check in
            // CompactIfRequested still applies afterwards.
            return new JsonObject { ["preview"] = Truncate(JsonString(root), DefaultMaxChars) };
        }

        var result = CopyScalars(obj, new[] {
            "ok", "exitCode", "code", "error", "stderr", "stdout", "summary",
            "message", "returned", "total", "truncated", "count", "limit",
            "scanned", "durationMs", "elapsedMs" });

        // Names are looked up case-insensitively, but output keys use the casing listed here.
        foreach (var arrayName in new[] { "rows", "items", "results", "entries", "processes", "sessions", "packages", "files" })
        {
            if (!TryGetArray(obj, arrayName, out var arr)) continue;
            result[arrayName] = CompactRows(arr, maxRows, CompactGenericRow);
            result[arrayName + "Original"] = arr.Count;
            result[arrayName + "Kept"] = Math.Min(arr.Count, maxRows);
        }

        // A string stdout or stderr was already copied above, cut at 700 characters; this
        // overwrites it with a longer 2500-character preview.
        CopyStringPreview(obj, result, "stdout", 2500);
        CopyStringPreview(obj, result, "stderr", 2500);
        CopyStringPreview(obj, result, "output", 3000);
        CopyStringPreview(obj, result, "raw", 3000);

        // Only when no known field matched does the output become a one-line key summary.
        if (result.Count == 0)
            result["summary"] = BuildSummary(obj);

        return result;
    }

    private static JsonObject CompactEventRow(JsonNode row)
    {
        if (row is not JsonObject obj)
            return new JsonObject { ["value"] = Preview(row) };

        var result = CopyScalars(obj, new[] {
            "recordId", "eventId", "level", "levelName", "provider", "channel",
            "timeMs", "machineName", "processId", "threadId", "count", "lastSeenMs",
            "key" });

        // Row messages are cut at 360 characters, shorter than top-level previews, since many rows
        // are kept.
        CopyStringPreview(obj, result, "message", 360);
        CopyStringPreview(obj, result, "description", 360);
        // A nested sample row is compacted by the same rules, recursively.
        if (TryGetPropertyValue(obj, "sample", out var sample) && sample != null)
            result["sample"] = CompactEventRow(sample);
        return result;
    }

    private static JsonObject CompactGenericRow(JsonNode row)
    {
        if (row is not JsonObject obj)
            return new JsonObject { ["value"] = Preview(row) };

        var result = new JsonObject();
        var emitted = 0;
        foreach (var kv in obj)
        {
            // Keeps at most the first 10 scalar properties in source order; nested arrays and
            // objects are skipped and not counted.
            if (emitted >= 10) break;
            if (kv.Value is not JsonValue) continue;
            result[kv.Key] = CompactValue(kv.Value);
            emitted++;
        }
        // A row holding only nested values falls back to a serialized preview so it is not empty.
        if (result.Count == 0)
            result["preview"] = Preview(row);
        return result;
    }

    private static JsonArray CompactRows(
        JsonArray rows,
        int maxRows,
        Func<JsonNode, JsonObject> compactRow)
    {
        var result = new JsonArray();
        // A null array element reaches compactRow as null and becomes {"value": ""} via Preview.
        for (var i = 0; i < rows.Count && i < maxRows; i++)
            result.Add(compactRow(rows[i]!));
        return result;
    }

    private static JsonObject CopyScalars(JsonObject source, IEnumerable<string> names)
    {
        var result = new JsonObject();
        foreach (var name in names)
        {
            // Missing and JSON-null properties are omitted instead of written as null.
            if (!TryGetPropertyValue(source, name, out var value) || value == null) continue;
            if (value is JsonValue)
            {
                result[name] = CompactValue(value);
                continue;
            }

            // Small structured metadata can be useful; large nested objects
            // should not be copied forward by default.
            if (value is JsonArray arr && arr.Count <= 20)
            {
                result[name] = arr.DeepClone();
            }
            else if (value is JsonObject nested && nested.Count <= 20)
            {
                result[name] = nested.DeepClone();
            }
        }
        return result;
    }

    private static void CopyStringPreview(JsonObject source, JsonObject target, string name, int maxChars)
    {
        if (!TryGetPropertyValue(source, name, out var value) || value == null) return;
        var text = TryGetString(value);
        if (text == null) return;
        // The text is cut after flattening line endings, but the recorded original length is that
        // of the unflattened text; for example, 3000 characters with a 2500 limit keeps 2500 plus
        // a marker and records 3000.
        target[name] = Truncate(text.ReplaceLineEndings(" "), maxChars);
        if (text.Length > maxChars)
            target[name + "OriginalChars"] = text.Length;
    }

    private static JsonNode CompactValue(JsonNode value)
    {
        var text = TryGetString(value);
        if (text != null)
            return Truncate(text.ReplaceLineEndings(" "), StringPreviewChars);
        // Numbers, booleans and other non-string scalars are copied whole.
        return value.DeepClone();
    }

    private static bool TryGetArray(JsonObject obj, string name, out JsonArray array)
    {
        if (TryGetPropertyValue(obj, name, out var node) && node is JsonArray a)
        {
            array = a;
            return true;
        }
        // An empty array is handed back on failure so callers never receive null.
        array = new JsonArray();
        return false;
    }

    private static bool TryGetPropertyValue(JsonObject obj, string name, out JsonNode? value)
    {
        // An exact-case match wins; otherwise the first property matching case-insensitively, in
        // property order, is used.
        if (obj.TryGetPropertyValue(name, out value)) return true;
        foreach (var kv in obj)
        {
            if (!string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) continue;
            value = kv.Value;
            return true;
        }
        value = null;
        return false;
    }

    private static string? TryGetString(JsonNode node)
    {
        // GetValue<string> throws for numbers, booleans, arrays and objects, which all become null
        // here.
        try { return node.GetValue<string>(); }
        catch { return null; }
    }

    private static string Preview(JsonNode? node)
        => node == null ? "" : Truncate(JsonString(node), StringPreviewChars);

    /// <summary>
    /// The result can exceed maxChars by the marker length: "abcdefghij" with max 4 becomes
    /// "abcd... [truncated 6 chars]".
    /// </summary>
    private static string Truncate(string value, int maxChars)
        => value.Length <= maxChars
            ? value
            : value[..maxChars] + $"... [truncated {value.Length - maxChars} chars]";

    private static string BuildSummary(JsonNode root)
    {
        var sb = new StringBuilder();
        if (root is JsonObject obj)
        {
            foreach (var kv in obj)
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(kv.Key).Append('=');
                sb.Append(kv.Value switch
                {
                    JsonArray arr => $"array[{arr.Count}]",
                    JsonObject child => $"object[{child.Count}]",
                    JsonValue => Preview(kv.Value),
                    null => "null",
                    _ => "value",
                });
                // Stops adding keys once the text passes 700 characters; the final cut at 1000
                // bounds the result.
                if (sb.Length > StringPreviewChars) break;
            }
        }
        else if (root is JsonArray arr)
        {
            sb.Append("array[").Append(arr.Count).Append(']');
        }
        else
        {
            sb.Append(Preview(root));
        }
        return Truncate(sb.ToString(), 1000);
    }

    private static int ReadInt(JsonElement obj, string key, int fallback, int min, int max)
    {
        // Values that are non-numbers, fractions such as 3.5, or outside the Int32 range use the
        // fallback.
        if (obj.ValueKind == JsonValueKind.Object &&
            obj.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt32(out var n))
        {
            // Example: a requested maxRows of 1000 is clamped to 500, and 2 is raised to 5.
            return Math.Clamp(n, min, max);
        }
        return fallback;
    }
}
