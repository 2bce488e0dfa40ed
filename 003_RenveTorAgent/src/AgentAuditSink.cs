using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenveTor.Agent;

public sealed partial class AgentAuditSink
{
    private const int MaxPending = 128;
    private const int MaxDetailChars = 1024;

    private readonly Action<byte[]> _send;
    private readonly object _lock = new();
    private readonly Queue<JsonObject> _pending = new();
    private bool _sessionReady;

    public AgentAuditSink(Action<byte[]> send)
    {
        _send = send;
    }

    public void MarkSessionReady()
    {
        JsonObject[] queued;
        lock (_lock)
        {
            _sessionReady = true;
            queued = _pending.ToArray();
            _pending.Clear();
        }

        foreach (var evt in queued)
            Send(evt);
    }

    public void MarkSessionDetached()
    {
        lock (_lock)
            _sessionReady = false;
    }

    public void ChildStarted(string kind, int? pid = null, string? detail = null) =>
        Emit("agent_child_started", ChildFields(kind, pid, detail));

    public void ChildExited(string kind, int? pid = null, int? exitCode = null, string? detail = null)
    {
        var fields = ChildFields(kind, pid, detail);
        if (exitCode is not null)
            fields["exitCode"] = exitCode.Value;
        Emit("agent_child_exited", fields);
    }

    /// <summary>Rapporte le lancement de <paramref name="process"/>, puis sa fin et son code de sortie.</summary>
    public void ChildProcess(string kind, System.Diagnostics.Process process)
    {
        var pid = process.Id;
        ChildStarted(kind, pid);
        process.Exited += (_, _) =>
        {
            int? exitCode = null;
            try { exitCode = process.ExitCode; } catch (InvalidOperationException) { /* processus déjà libéré */ }
            ChildExited(kind, pid, exitCode);
        };
        process.EnableRaisingEvents = true;
    }

    public void ChildRestart(string kind, RestartDecision decision, string? detail = null)
    {
        var fields = ChildFields(kind, null, detail);
        fields["attempt"] = decision.Attempt;
        fields["maxAttempts"] = decision.MaxAttempts;
        fields["windowSeconds"] = (int)Math.Ceiling(decision.Window.TotalSeconds);
        fields["delayMs"] = (int)Math.Ceiling(decision.Delay.TotalMilliseconds);
        fields["reason"] = decision.Reason;
        Emit("agent_child_restart", fields);
    }

    public void ChildAbandoned(string kind, RestartDecision decision, string? detail = null)
    {
        var fields = ChildFields(kind, null, detail);
        fields["attempt"] = decision.Attempt;
        fields["maxAttempts"] = decision.MaxAttempts;
        fields["windowSeconds"] = (int)Math.Ceiling(decision.Window.TotalSeconds);
        fields["reason"] = decision.Reason;
        Emit("agent_child_abandoned", fields);
    }

    public void ToolRequested(string tool, string requestId, JsonElement @params)
    {
        var fields = new JsonObject
        {
            ["tool"] = Bound(tool, 128),
            ["requestId"] = Bound(requestId, 128),
            ["params"] = SummarizeParams(@params)
        };
        Emit("agent_tool_requested", fields);
    }

    public void ToolDenied(string tool, string requestId, string reason)
    {
        var fields = new JsonObject
        {
            ["tool"] = Bound(tool, 128),
            ["requestId"] = Bound(requestId, 128),
            ["reason"] = Bound(ScrubText(reason), 256)
        };
        Emit("agent_tool_denied", fields);
    }

    public void ToolResult(string tool, string requestId, bool ok, string? error)
    {
        var fields = new JsonObject
        {
            ["tool"] = Bound(tool, 128),
            ["requestId"] = Bound(requestId, 128),
            ["ok"] = ok
        };
        if (!ok && !string.IsNullOrWhiteSpace(error))
            fields["error"] = Bound(ScrubText(error), 256);
        Emit("agent_tool_result", fields);
    }

    public void RdsEvent(string action, JsonObject fields)
    {
        Emit($"agent_{SafeAction(action)}", fields);
    }

    public void PowerShellSessionTool(string tool, string requestId, JsonElement @params, object? result, bool ok, string? error)
    {
        if (!tool.StartsWith("powershell_session_", StringComparison.OrdinalIgnoreCase))
            return;

        var fields = new JsonObject
        {
            ["tool"] = Bound(tool, 128),
            ["requestId"] = Bound(requestId, 128),
            ["ok"] = ok
        };
        AddString(fields, "psSessionId", GetString(@params, "psSessionId", "sessionId"));
        AddString(fields, "label", GetString(@params, "label", "name"));
        AddString(fields, "context", GetString(@params, "context"));
        AddString(fields, "vmName", GetString(@params, "vmName"));
        if (!string.IsNullOrEmpty(GetString(@params, "credentialRef")))
            fields["credentialRefPresent"] = true;
        if (@params.TryGetProperty("timeoutMs", out var timeoutMs) && timeoutMs.ValueKind == JsonValueKind.Number && timeoutMs.TryGetInt32(out var timeout))
            fields["timeoutMs"] = timeout;
        if (@params.TryGetProperty("suppressHistory", out var suppress))
            fields["suppressHistory"] = IsTruthy(suppress);

        if (TryResultElement(result) is { } resultEle)
        {
            AddString(fields, "psSessionId", GetString(resultEle, "psSessionId", "sessionId") ?? GetString(fields, "psSessionId"));
            AddString(fields, "context", GetString(resultEle, "context") ?? GetString(fields, "context"));
            if (resultEle.TryGetProperty("viaHelper", out var viaHelper) &&
                viaHelper.ValueKind is JsonValueKind.True or JsonValueKind.False)
                fields["viaHelper"] = viaHelper.ValueKind == JsonValueKind.True;
            if (resultEle.TryGetProperty("closed", out var closed) &&
                closed.ValueKind is JsonValueKind.True or JsonValueKind.False)
                fields["closed"] = closed.ValueKind == JsonValueKind.True;
            if (resultEle.TryGetProperty("credentialRef", out var crRef) &&
                crRef.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(crRef.GetString()))
                fields["credentialRefPresent"] = true;
        }

        if (!ok && !string.IsNullOrWhiteSpace(error))
            fields["error"] = Bound(ScrubText(error!), 256);

        Emit($"agent_ps_session_{SafeAction(tool["powershell_session_".Length..])}", fields);
    }

    public void PowerShellSessionReplay(string requestId, string sessionId, long? sinceSeq, bool ok, string? source, string? error = null)
    {
        var fields = new JsonObject
        {
            ["requestId"] = Bound(requestId, 128),
            ["psSessionId"] = Bound(sessionId, 128),
            ["ok"] = ok
        };
        if (sinceSeq is not null)
            fields["sinceSeq"] = sinceSeq.Value;
        AddString(fields, "source", source);
        if (!ok && !string.IsNullOrWhiteSpace(error))
            fields["error"] = Bound(ScrubText(error!), 256);
        Emit("agent_ps_session_replay", fields);
    }

    public void ObserveOutgoingRelayMessage(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!IsEnvelope(root, "live", "plugin", "job.event"))
                return;

            var payload = root.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p : root;
            var pluginId = payload.TryGetProperty("pluginId", out var pi) ? pi.GetString() ?? "" : "";
            var jobId = payload.TryGetProperty("jobId", out var ji) ? ji.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(jobId))
                return;

            var eventType = "";
            if (payload.TryGetProperty("event", out var evt) && evt.ValueKind == JsonValueKind.Object &&
                evt.TryGetProperty("type", out var typeEle) && typeEle.ValueKind == JsonValueKind.String)
                eventType = typeEle.GetString() ?? "";
            if (!IsLifecycleJobEvent(eventType))
                return;

            Emit($"agent_plugin_job_{SafeAction(eventType)}", new JsonObject
            {
                ["pluginId"] = Bound(pluginId, 128),
                ["jobId"] = Bound(jobId, 128)
            });
        }
        catch
        {
        }
    }

    private void Emit(string action, JsonObject fields)
    {
        var detail = BuildDetail(fields);
        var evt = new JsonObject
        {
            ["type"] = "audit:event",
            ["event"] = new JsonObject
            {
                ["source"] = "agent",
                ["action"] = SafeAction(action),
                ["detail"] = detail
            }
        };

        lock (_lock)
        {
            if (!_sessionReady)
            {
                if (_pending.Count >= MaxPending) _pending.Dequeue();
                _pending.Enqueue(evt);
                return;
            }
        }

        Send(evt);
    }

    private void Send(JsonObject evt)
    {
        try { _send(JsonSerializer.SerializeToUtf8Bytes(evt, AgentJsonContext.Default.JsonObject)); } catch { /* audit must not affect remoting */ }
    }

    private static JsonObject ChildFields(string kind, int? pid, string? detail)
    {
        var o = new JsonObject { ["kind"] = Bound(kind, 64) };
        if (pid is > 0)
            o["pid"] = pid.Value;
        if (!string.IsNullOrWhiteSpace(detail))
            o["detail"] = Bound(ScrubText(detail!), 256);
        return o;
    }

    /// <summary>
    /// Fragment de nom d'événement : lettres ASCII en minuscules, chiffres et '_' (tout autre
    /// caractère devient '_'), borné ; un nom déjà sûr revient inchangé, un nom vide donne "unknown".
    /// </summary>
    private static string SafeAction(string action)
    {
        var chars = new char[Math.Min(action.Length, 128)];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = char.IsAsciiLetterOrDigit(action[i]) ? char.ToLowerInvariant(action[i]) : '_';
        return chars.Length == 0 ? "unknown" : new string(chars);
    }

    private static string BuildDetail(JsonObject fields) =>
        Bound(JsonSerializer.Serialize(fields, AgentJsonContext.Default.JsonObject), MaxDetailChars);

    private static JsonObject SummarizeParams(JsonElement @params)
    {
        var summary = new JsonObject();
        if (@params.ValueKind != JsonValueKind.Object)
            return summary;

        if (@params.TryGetProperty("target", out var target) && target.ValueKind == JsonValueKind.Object)
        {
            var t = new JsonObject();
            foreach (var k in new[] { "id", "kind", "protocol", "credentialRef" })
                if (target.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
                    t[k] = Bound(v.GetString() ?? "", 128);
            if (t.Count > 0) summary["target"] = t;
        }

        foreach (var known in new[] { "targetId", "sshTargetId", "sqlTargetId", "credentialRef", "psSessionId", "sessionId", "label", "context", "vmName" })
            if (@params.TryGetProperty(known, out var v) && v.ValueKind == JsonValueKind.String)
                summary[known] = Bound(v.GetString() ?? "", 128);

        if (@params.TryGetProperty("timeoutMs", out var timeoutMs) && timeoutMs.ValueKind == JsonValueKind.Number && timeoutMs.TryGetInt32(out var timeout))
            summary["timeoutMs"] = timeout;
        if (@params.TryGetProperty("suppressHistory", out var suppress))
            summary["suppressHistory"] = IsTruthy(suppress);
        if (@params.TryGetProperty("userConfirmedAt", out var confirmedAt) && IsTruthy(confirmedAt))
            summary["userConfirmedAt"] = true; // presence only — never fingerprints the confirmation timestamp.

        foreach (var prop in @params.EnumerateObject())
            if (IsSensitiveKey(prop.Name))
                summary[prop.Name] = "[redacted]";

        return summary;
    }

    private static bool IsTruthy(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False or JsonValueKind.Null or JsonValueKind.Undefined => false,
        JsonValueKind.String => !string.IsNullOrEmpty(value.GetString()),
        JsonValueKind.Number => !value.TryGetInt64(out var n) || n != 0,
        _ => true
    };

    private static JsonElement? TryResultElement(object? result)
    {
        try
        {
            return result switch
            {
                JsonElement ele => ele,
                JsonObject jo => JsonSerializer.SerializeToElement(jo, AgentJsonContext.Default.JsonObject),
                JsonNode node => JsonSerializer.SerializeToElement(node, AgentJsonContext.Default.JsonNode),
                _ => null
            };
        }
        catch { return null; }
    }

    private static string? GetString(JsonElement element, params string[] keys)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var k in keys)
            if (element.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        return null;
    }

    private static string? GetString(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out var node) || node is null) return null;
        return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : null;
    }

    private static void AddString(JsonObject fields, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) fields[key] = Bound(ScrubText(value!), 128);
    }

    private static bool IsSensitiveKey(string key)
    {
        if (string.Equals(key, "credentialRef", StringComparison.OrdinalIgnoreCase))
            return false; // Store id only, sanctioned for audit metadata.
        return key.Contains("password", StringComparison.OrdinalIgnoreCase)
            || key.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || key.Contains("token", StringComparison.OrdinalIgnoreCase)
            || key.Contains("credential", StringComparison.OrdinalIgnoreCase)
            || key.Contains("privateKey", StringComparison.OrdinalIgnoreCase)
            || key.Contains("passphrase", StringComparison.OrdinalIgnoreCase);
    }

    private static string ScrubText(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        return value.Replace('\r', ' ').Replace('\n', ' ');
    }

    private static string Bound(string value, int maxChars) =>
        value.Length <= maxChars ? value : value[..Math.Max(0, maxChars - 1)] + "...";

    private static bool IsEnvelope(JsonElement root, string family, string type, string op) =>
        root.TryGetProperty("v", out var v) && v.ValueKind == JsonValueKind.Number && v.GetInt32() == 1 &&
        root.TryGetProperty("family", out var f) && string.Equals(f.GetString(), family, StringComparison.Ordinal) &&
        root.TryGetProperty("type", out var t) && string.Equals(t.GetString(), type, StringComparison.Ordinal) &&
        root.TryGetProperty("op", out var o) && string.Equals(o.GetString(), op, StringComparison.Ordinal);

    private static bool IsLifecycleJobEvent(string eventType) =>
        eventType.Equals("start", StringComparison.OrdinalIgnoreCase) ||
        eventType.Equals("done", StringComparison.OrdinalIgnoreCase) ||
        eventType.Equals("error", StringComparison.OrdinalIgnoreCase) ||
        eventType.Equals("failed", StringComparison.OrdinalIgnoreCase) ||
        eventType.Equals("cancelled", StringComparison.OrdinalIgnoreCase);
}
