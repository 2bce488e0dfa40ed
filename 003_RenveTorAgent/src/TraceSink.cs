/*
 * Records inbound and outbound message envelopes as trace events handed to the emit callback, but
 * only while tracing is enabled and its time limit has not passed. Start sets the body and
 * type-filter options and an expiry time. Capture then builds an event with message type, op,
 * request id, tool and byte count, plus, when bodies are allowed, a copy of the body with
 * sensitive keys masked and long strings cut. Stop clears the flag; expiry alone also makes Active
 * false without resetting it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

/// <summary>
/// In-agent message trace sink (redacted, emitted to the host as
/// `agent:trace:event` messages). Capture is a near no-op while disabled,
/// sensitive values are redacted, long strings in bodies are truncated to
/// 512 chars, and a TTL self-disables the trace.
/// </summary>
internal sealed class TraceSink
{
    private const int StringTruncate = 512;
    /// <summary>
    /// Each entry is matched as a substring of the normalized key, so "accessToken" and
    /// "refresh_token" are masked through "token".
    /// </summary>
    private static readonly string[] SensitiveKeys =
    {
        "token", "secret", "password", "passwd", "pwd", "cookie",
        "authorization", "jwt", "admissionguid", "credential", "apikey",
        "api_key", "session_token",
    };

    private readonly Action<JsonObject> _emit;
    private volatile bool _enabled;
    /// <summary>
    /// UTC ticks after which Active turns false; read and written with Volatile since a long is
    /// shared across threads.
    /// </summary>
    private long _expiresAtTicks;
    private bool _bodies;
    private string? _filterType;

    public TraceSink(Action<JsonObject> emit) => _emit = emit;

    public bool Active => _enabled && DateTime.UtcNow.Ticks < Volatile.Read(ref _expiresAtTicks);

    public void Start(bool bodies, string? filterType, int ttlMs, bool hostBodiesAllowed)
    {
        _bodies = bodies && hostBodiesAllowed; // host wins
        _filterType = string.IsNullOrWhiteSpace(filterType) ? null : filterType;
        // A non-positive TTL means 10 minutes; multiplying by 10000 converts milliseconds to
        // 100-nanosecond ticks, so 600000 ms is 6000000000 ticks.
        var ttl = ttlMs > 0 ? ttlMs : 600_000;
        Volatile.Write(ref _expiresAtTicks, DateTime.UtcNow.Ticks + ttl * 10_000L);
        // Set after the options and expiry are written.
        _enabled = true;
    }

    public void Stop() => _enabled = false;

    /// <summary>Record one wire envelope (inbound command or outbound frame).</summary>
    public void Capture(string dir, JsonElement root, int bytes, string? note = null)
    {
        if (!Active) return;
        try
        {
            var msgType = GetStr(root, "type");
            // The filter is an exact, case-sensitive comparison, so messages without a string type
            // are dropped while a filter is set.
            if (_filterType != null && msgType != _filterType) return;

            var ev = new JsonObject
            {
                ["t"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["dir"] = dir,
                ["source"] = "agent",
                ["msgType"] = msgType,
                ["op"] = GetStr(root, "op"),
                ["requestId"] = ExtractRequestId(root),
                ["tool"] = ExtractTool(root),
                ["bytes"] = bytes,
                ["note"] = note,
            };
            if (_bodies)
            {
                // The body is parsed again from raw text so redaction works on a separate tree.
                ev["body"] = Redact(JsonNode.Parse(root.GetRawText()));
            }
            _emit(new JsonObject { ["type"] = "agent:trace:event", ["event"] = ev });
        }
        catch { /* trace must never affect command handling */ }
    }

    private static string? GetStr(JsonElement root, string key)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static string? ExtractRequestId(JsonElement root)
    {
        // Lookup order is top-level id, then payload.requestId, then top-level requestId.
        var id = GetStr(root, "id");
        if (id != null) return id;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("payload", out var p) &&
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty("requestId", out var r) &&
            r.ValueKind == JsonValueKind.String)
        {
            return r.GetString();
        }
        return GetStr(root, "requestId");
    }

    private static string? ExtractTool(JsonElement root)
    {
        // payload.tool takes precedence over a top-level tool.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("payload", out var p) &&
            p.ValueKind == JsonValueKind.Object && p.TryGetProperty("tool", out var t) &&
            t.ValueKind == JsonValueKind.String)
        {
            return t.GetString();
        }
        return GetStr(root, "tool");
    }

    // Redacts `__secure*` keys and keys matching sensitive name heuristics,
    // and truncates long string values.
    private static JsonNode? Redact(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var o = new JsonObject();
            foreach (var kv in obj)
            {
                var lower = kv.Key.ToLowerInvariant().Replace('-', '_');
                // Keys are lowercased and their hyphens read as underscores before matching, so
                // "Authorization" and "X-Api-Key" are masked as well.
                if (lower.StartsWith("__secure", StringComparison.Ordinal) || IsSensitive(lower))
                {
                    // The whole value is replaced, including any nested object or array under that
                    // key.
                    o[kv.Key] = "***";
                    continue;
                }
                o[kv.Key] = Redact(kv.Value);
            }
            return o;
        }
        if (node is JsonArray arr)
        {
            var a = new JsonArray();
            foreach (var item in arr) a.Add(Redact(item));
            return a;
        }
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out var s) && s.Length > StringTruncate)
                return JsonValue.Create(s[..StringTruncate] + "…[" + s.Length + " chars]");
            return value.DeepClone();
        }
        // A null node or JSON null stays null.
        return null;
    }

    private static bool IsSensitive(string lowerKey)
    {
        foreach (var token in SensitiveKeys)
        {
            // Substring matching can also mask unrelated keys that happen to contain a token.
            if (lowerKey.Contains(token, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
