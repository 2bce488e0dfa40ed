/*
 * Handles tool requests, operator input and video and display control messages for the router. A
 * tool request passes a session check and a host-policy gate, which may ask the Helper for user
 * consent. It then gets credential decryption for watchguard_ tools, dispatch, optional compaction
 * and auditing, and ends with a tool result reply. Video control passes access gates,
 * per-subscriber counting and debouncing before it is forwarded to a selected Helper client. A
 * failed start emits video:error and rolls back that state. Subscriber state is guarded by
 * _videoSubscribersLock, while the active client and the streaming-wanted flag are guarded by
 * _videoClientLock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

public sealed partial class MessageRouter : IDisposable
{
    /// <summary>
    /// Once the session is joined, both the refusal path and the dispatch path end in a single tool
    /// result tagged with the resolved requestId, so the requester always gets an answer.
    /// </summary>
    private async Task OnToolRequestAsync(JsonElement root)
    {
        // Before the session is joined the request is dropped without any reply or audit entry.
        if (!_sessionJoined)
        {
            _log.Warn("[router] control/tool/request ignoré — session non jointe.");
            return;
        }

        var body = Body(root);
        // The id falls back from the message id to body.requestId, then body.jobId, then an empty
        // string; a body holding only {"jobId":"j1"} with no message id yields "j1".
        var requestId = MessageId(root) ??
                        (body.TryGetProperty("requestId", out var rid) ? rid.GetString() : null) ??
                        (body.TryGetProperty("jobId", out var jid) ? jid.GetString() : null) ?? "";

        var tool = (body.TryGetProperty("tool", out var toolEl) ? toolEl.GetString() : null) ??
                   (body.TryGetProperty("toolName", out var toolNameEl) ? toolNameEl.GetString() : null) ?? "";

        // When params is absent this is a default element whose ValueKind is Undefined, and it
        // flows through unchanged.
        var originalParams = body.TryGetProperty("params", out var p) ? p : default;

        // The compaction flag is stripped before dispatch so the tool never sees it, while the
        // original params still go to the audit and to the compactor.
        var compactRequested = ToolResultCompactor.IsRequested(originalParams);
        var @params = compactRequested
            ? ToolResultCompactor.StripRequestFlag(originalParams)
            : originalParams;

        _log.Info($"[router] control/tool/request tool={tool} requestId={requestId}");
        _audit?.ToolRequested(tool, requestId, originalParams);

        // The gate runs before credential preparation, so a refused request never triggers
        // password decryption.
        var gateReason = await EvaluateToolGateAsync(tool, body).ConfigureAwait(false);
        if (gateReason != null)
        {
            _log.Warn($"[router] control/tool/request REFUSÉ par le host : tool={tool} reason={gateReason}");
            _audit?.ToolDenied(tool, requestId, gateReason);
            SendToolResult(
                SerializePayload(WsMessages.ToolResult(requestId, tool,
                    false, null, "denied_by_host: " + gateReason)),
                requestId);
            return;
        }

        ToolResult result;
        try
        {
            // Decryption sits inside the try, so a keyring exception becomes a failed ToolResult
            // carrying the exception message instead of escaping.
            @params = PrepareWatchGuardCredentialParams(tool, @params);
            result = await _dispatcher.ExecuteAsync(tool, @params, requestId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error($"[router] Exception inattendue pour {tool} : {ex.Message}");
            result = new ToolResult(false, null, ex.Message);
        }

        // Only successful results are compacted; a failure passes its raw result through.
        object? outResult = result.Ok
            ? ToolResultCompactor.CompactIfRequested(tool, result.Result, originalParams)
            : result.Result;

        _audit?.ToolResult(tool, requestId, result.Ok, result.Error);
        // The audit receives the uncompacted result, not the compacted one sent to the operator.
        _audit?.PowerShellSessionTool(tool, requestId, originalParams, result.Result, result.Ok, result.Error);

        SendToolResult(
            SerializePayload(WsMessages.ToolResult(
                requestId,
                tool,
                result.Ok,
                outResult,
                result.Error)),
            requestId);
    }

    /// <summary>
    /// For tools whose name starts with watchguard_ (any case), rebuilds the params object. An
    /// object-valued "credential" is replaced by a plaintext "password" string and an object-valued
    /// "portalCredential" by "portalPassword". Every other property keeps its position and raw
    /// JSON. Example: {"host":"h","credential":{...}} becomes {"host":"h","password":"..."}.
    /// </summary>
    private JsonElement PrepareWatchGuardCredentialParams(string tool, JsonElement @params)
    {
        if (!tool.StartsWith("watchguard_", StringComparison.OrdinalIgnoreCase) ||
            @params.ValueKind != JsonValueKind.Object)
            return @params;

        var hasRaw = @params.TryGetProperty("credential", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object;
        var hasPortalRaw = @params.TryGetProperty("portalCredential", out var portalWrapped) && portalWrapped.ValueKind == JsonValueKind.Object;
        // With neither wrapped credential present as an object, the params are returned untouched
        // and nothing is decrypted.
        if (!hasRaw && !hasPortalRaw)
            return @params;

        var sb = new System.Text.StringBuilder("{");
        bool first = true;
        foreach (var property in @params.EnumerateObject())
        {
            // A "credential" property that is not an object leaves hasRaw false, so it falls
            // through and is copied verbatim under its own name.
            if (property.Name == "credential" && hasRaw)
            {
                if (!first) sb.Append(',');
                first = false;
                // JsonEncodedText.Encode escapes quotes and control characters, so the decrypted
                // text cannot break the JSON being assembled.
                sb.Append("\"password\":\"")
                  .Append(JsonEncodedText.Encode(_credentialKeyring.DecryptPassword(wrapped)))
                  .Append('"');
                continue;
            }
            if (property.Name == "portalCredential" && hasPortalRaw)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("\"portalPassword\":\"")
                  .Append(JsonEncodedText.Encode(_credentialKeyring.DecryptPassword(portalWrapped)))
                  .Append('"');
                continue;
            }
            if (!first) sb.Append(',');
            first = false;
            // The property name is re-encoded, while the value is copied as raw JSON text without
            // reinterpretation.
            sb.Append('"').Append(JsonEncodedText.Encode(property.Name)).Append("\":");
            sb.Append(property.Value.GetRawText());
        }
        sb.Append('}');

        // Clone detaches the element from the document that the using disposes; if parsing fails,
        // the original params, still holding the wrapped credentials, are returned.
        try
        {
            using var doc = JsonDocument.Parse(sb.ToString());
            return doc.RootElement.Clone();
        }
        catch
        {
            return @params;
        }
    }

    /// <summary>
    /// Returns null to allow, or a reason string to refuse. The checks run in this order: consent
    /// not enforced, empty tool name, denied capability, non-destructive tool, auto-approval by
    /// policy, then a consent.request round trip to the Helper.
    /// </summary>
    private async Task<string?> EvaluateToolGateAsync(string tool, JsonElement body)
    {
        var policy = _hostPolicy;
        if (!policy.EnforceToolConsent) return null;

        if (string.IsNullOrWhiteSpace(tool)) return "missing_tool";

        string? capability = null;
        // The default is destructive, so any path that cannot read the metadata leads to the
        // consent step.
        var destructive = true;
        try
        {
            // A tool unknown to the plugin host counts as destructive; a known tool with
            // metaDestructive=false yields false and, unless its capability is denied, is allowed
            // without consent.
            destructive = !_pluginHost.TryGetToolMetadata(tool, out capability, out var metaDestructive) || metaDestructive;
        }
        catch (Exception ex)
        {
            _log.Warn($"[router] gate: lecture métadonnées {tool} échouée : {ex.Message} — fail-safe destructif.");
            capability = null;
            destructive = true;
        }

        // The capability denial is checked before destructiveness, so even a non-destructive tool
        // is refused when its capability is on the deny list.
        if (capability != null && policy.DeniedCapabilities.Contains(capability))
            return "capability_denied:" + capability;

        if (!destructive) return null;

        if (policy.AutoApproveDestructiveTools)
        {
            _log.Info($"[router] gate: outil destructif {tool} auto-approuvé (policy).");
            return null;
        }

        try
        {
            // When "operator" is absent, operatorEl stays default with ValueKind Undefined, which
            // maps to a JSON null in the payload.
            body.TryGetProperty("operator", out var operatorEl);
            var payload = new JsonObject
            {
                ["level"] = "tool",
                ["tool"] = tool,
                ["capability"] = capability,
                ["destructive"] = true,
                ["timeoutSeconds"] = policy.ConsentTimeoutSeconds,
                ["timeoutAction"] = policy.ConsentTimeoutAction,
                ["operator"] = operatorEl.ValueKind == JsonValueKind.Undefined
                    ? null
                    : JsonSerializer.SerializeToNode(operatorEl, AgentJsonContext.Default.JsonElement)
            };
            var resp = await _helper.CallAsync("consent.request", payload).ConfigureAwait(false);
            // A response without "decision" counts as "denied". An approval gives null and a
            // timeout with policy "approve" gives null. Any other timeout gives consent_timeout,
            // and every other value gives user_denied.
            var decision = resp.TryGetProperty("decision", out var d) ? d.GetString() : "denied";
            if (string.Equals(decision, "approved", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info($"[router] gate: outil destructif {tool} approuvé par l'utilisateur.");
                return null;
            }
            // Timeout : le moteur renvoie "timeout" (distinct de "denied"). L'utilisateur
            // n'a pas répondu dans les délais — fail-safe refus SAUF si la policy fixe
            // explicitement timeoutAction="approve".
            if (string.Equals(decision, "timeout", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(policy.ConsentTimeoutAction, "approve", StringComparison.OrdinalIgnoreCase))
            {
                _log.Info($"[router] gate: outil destructif {tool} auto-approuvé sur timeout (policy=approve).");
                return null;
            }
            return string.Equals(decision, "timeout", StringComparison.OrdinalIgnoreCase)
                ? "consent_timeout"
                : "user_denied";
        }
        catch (Exception ex)
        {
            // A failed or throwing consent call refuses the tool with consent_error instead of
            // allowing it.
            _log.Warn($"[router] gate: consent.request échoué pour {tool} : {ex.Message} — fail-safe refus.");
            return "consent_error";
        }
    }

    private static object PluginResultEnvelope(string op, string? requestId, bool ok, object? data, string? error)
        => WsMessages.PluginAdminResult(op, requestId, ok, data, error);

    /// <summary>
    /// Input is forwarded to the Helper only when access gates are off or control has been
    /// approved. If evaluating the gate throws, the input is dropped, and a message without an
    /// "input" property does nothing.
    /// </summary>
    private void OnInput(JsonElement root)
    {
        try
        {
            if (_hostPolicy.EnforceAccessGates && !_controlApproved)
            {
                _log.Warn("[router] input ignoré — consentement contrôle non accordé (enforcement host).");
                return;
            }
        }
        catch (Exception ex)
        {
            _log.Warn("[router] gate input : évaluation échouée : " + ex.Message + " (input ignoré).");
            return;
        }
        if (root.TryGetProperty("input", out var input))
            _helper.PostInput(input);
    }

    /// <summary>
    /// Restarts the Helper in the operator-requested session before a video start. The synchronous
    /// restart runs on Task.Run, and any failure is only logged, so the start continues on whatever
    /// Helper is running.
    /// </summary>
    private async Task EnsureHelperTargetSessionAsync(JsonElement root)
    {
        if (!TryGetTargetSessionId(root, out var targetSession))
            return;

        try
        {
            // A Helper running in system fallback is restarted even when its session id already
            // matches the target.
            if (!_helper.IsSystemFallback && _helper.ActiveSessionId == targetSession)
            {
                _log.Info($"[video] WS-dans-RDP : Helper déjà actif en session {targetSession} — pas de re-ciblage.");
                return;
            }

            _log.Info($"[video] WS-dans-RDP : re-ciblage Helper sur session {targetSession} (demande opérateur).");
            var restarted = await Task.Run(() => _helper.RestartInSession(targetSession)).ConfigureAwait(false);
            _log.Info($"[video] WS-dans-RDP : re-ciblage session {targetSession} → {(restarted ? "ok" : "échec")} fallback={_helper.IsSystemFallback}.");
        }
        catch (Exception ex)
        {
            _log.Warn($"[video] WS-dans-RDP : re-ciblage targetSessionId={targetSession} échoué : {ex.Message}");
        }
    }

    /// <summary>
    /// params.targetSessionId takes priority over the top-level field.
    /// {"params":{"targetSessionId":"abc"},"targetSessionId":2} fails on "abc" and falls through to
    /// the top-level 2.
    /// </summary>
    private static bool TryGetTargetSessionId(JsonElement root, out uint sessionId)
    {
        sessionId = 0;
        if (root.TryGetProperty("params", out var p) &&
            p.ValueKind == JsonValueKind.Object &&
            p.TryGetProperty("targetSessionId", out var v) &&
            TryReadSessionId(v, out sessionId))
        {
            return true;
        }
        if (root.TryGetProperty("targetSessionId", out var top) &&
            TryReadSessionId(top, out sessionId))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts a non-negative integral JSON number or a decimal string that parses as uint. 1.5,
    /// "-1" and a missing value all return false with sessionId 0.
    /// </summary>
    private static bool TryReadSessionId(JsonElement el, out uint sessionId)
    {
        sessionId = 0;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n) && n >= 0)
        {
            sessionId = (uint)n;
            return true;
        }
        if (el.ValueKind == JsonValueKind.String && uint.TryParse(el.GetString(), out var u32))
        {
            sessionId = u32;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dispatch order matters. Settings actions are diverted first, then start is gated on view
    /// approval and keyframe is handled alone. A sourceRect-only update skips subscriber and
    /// debounce filtering. Start then re-targets the session and probes for the secure desktop
    /// before the subscriber filter, client selection and forwarding.
    /// </summary>
    private async Task OnVideoControlAsync(JsonElement root)
    {
        var action = root.TryGetProperty("action", out var a) ? a.GetString() : null;

        // Settings actions return before the view-approval gate, so they are handled even without
        // view consent.
        if (action is "settings" or "setSettings" or "set-settings")
        {
            await OnVideoSettingsAsync(root).ConfigureAwait(false);
            return;
        }

        if (action == "start")
        {
            try
            {
                // Only start is gated on view approval; stop, update and other actions are not.
                if (_hostPolicy.EnforceAccessGates && !_viewApproved)
                {
                    _log.Warn("[router] video:control start refusé — consentement vue non accordé (enforcement host).");
                    return;
                }
            }
            catch (Exception ex)
            {
                _log.Warn("[router] gate video:control : évaluation échouée : " + ex.Message + " (refusé).");
                return;
            }
        }

        if (action == "keyframe")
        {
            bool wanted;
            HelperClient? kfClient;
            lock (_videoClientLock)
            {
                wanted = _videoStreamingWanted;
                kfClient = _activeVideoClient;
            }
            // A keyframe is requested only while streaming is wanted, using the active client or
            // else the default VideoClient.
            if (!wanted)
            {
                _log.Info("[video] keyframe ignoré : capture inactive.");
                return;
            }
            if (kfClient == null) kfClient = VideoClient;
            if (!await EnsureVideoClientReadyAsync(kfClient, "video.keyframe").ConfigureAwait(false))
                return;
            try
            {
                await kfClient.CallAsync("video.keyframe").ConfigureAwait(false);
                _log.Info("[video] keyframe forcée (resubscribe) → Helper video.keyframe");
            }
            catch (Exception ex) { _log.Warn("[video] keyframe forcée échouée : " + ex.Message); }
            return;
        }

        // A pan or crop of the source rectangle bypasses debouncing and subscriber counting.
        // SelectVideoClientForControl still marks streaming as wanted, and no binary flag is
        // injected here.
        if (action == "update" && IsSourceRectOnlyUpdate(root))
        {
            var rectClient = SelectVideoClientForControl(action);
            if (!await EnsureVideoClientReadyAsync(rectClient, action).ConfigureAwait(false))
                return;

            await rectClient.VideoControlAsync(root).ConfigureAwait(false);
            return;
        }

        if (action == "start")
        {
            // Session re-targeting runs first so that the secure-desktop probe queries the
            // re-targeted Helper.
            await EnsureHelperTargetSessionAsync(root).ConfigureAwait(false);
            var probeClient = VideoClient;
            // A secure-desktop refusal returns before the subscriber is registered, so no rollback
            // is needed.
            if (!await EnsureVideoStartAllowedAsync(probeClient, "video:control").ConfigureAwait(false))
                return;
        }

        if (!ShouldForwardVideoControl(root, action))
            return;

        // Selection happens only after the filter, so a debounced start or a late subscriber does
        // not change the active client or the wanted flag.
        var client = SelectVideoClientForControl(action);

        if (action is "start" or "update")
        {
            // For start, readiness and encoder failures both emit video:error and roll back the
            // subscriber and the wanted flag. A failed update is silently dropped.
            if (!await EnsureVideoClientReadyAsync(client, action).ConfigureAwait(false))
            {
                if (action == "start")
                {
                    EmitVideoError("encoder_unavailable",
                        "Encodage vidéo indisponible (composant de capture non prêt).",
                        "video_client_not_ready");
                    ResetVideoStateAfterFailedStart(root);
                }
                return;
            }
            // The binary-video flag is injected only for start and update; a false return from
            // update is ignored.
            if (!await client.VideoControlAsync(InjectBinaryVideoFlag(root)).ConfigureAwait(false)
                && action == "start")
            {
                EmitVideoError("encoder_failed",
                    "Encodage vidéo indisponible (l'encodeur a échoué au démarrage).",
                    "helper_video_control_failed");
                ResetVideoStateAfterFailedStart(root);
            }
        }
        else
        {
            // Stop and any other action are forwarded unchanged once the selected client is ready.
            if (!await EnsureVideoClientReadyAsync(client, action).ConfigureAwait(false))
                return;
            await client.VideoControlAsync(root).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Passing null selects the default VideoClient without touching the streaming state. Any type
    /// other than display:restore is handled as a set_resolution request.
    /// </summary>
    private async Task OnDisplayResolutionAsync(string type, JsonElement root)
    {
        var client = SelectVideoClientForControl(null);
        if (!await EnsureVideoClientReadyAsync(client, type).ConfigureAwait(false))
        {
            _log.Warn($"[router] {type} ignoré : client vidéo non prêt.");
            return;
        }
        try
        {
            if (type == "display:restore")
            {
                await client.CallAsync("display.restore").ConfigureAwait(false);
                _log.Info("[router] display:restore → Helper display.restore");
                return;
            }

            // A missing or non-numeric dimension becomes 0 and is rejected. 1920x1080 is sent,
            // while 8x600 is refused because 8 is below 16. A non-int32 number throws, which the
            // catch logs.
            var w = root.TryGetProperty("w", out var wEl) && wEl.ValueKind == JsonValueKind.Number ? wEl.GetInt32() : 0;
            var h = root.TryGetProperty("h", out var hEl) && hEl.ValueKind == JsonValueKind.Number ? hEl.GetInt32() : 0;
            if (w < 16 || h < 16)
            {
                _log.Warn($"[router] display:set_resolution ignoré : dimensions invalides {w}x{h}.");
                return;
            }
            await client.CallAsync("display.set_resolution",
                new JsonObject { ["w"] = w, ["h"] = h }).ConfigureAwait(false);
            _log.Info($"[router] display:set_resolution {w}x{h} → Helper display.set_resolution");
        }
        catch (Exception ex)
        {
            _log.Warn($"[router] {type} erreur : {ex.Message}");
        }
    }

    /// <summary>
    /// Applies registry video settings from params, or from the whole message when params is
    /// absent, then reloads capture unless reload is false. A video:settings reply is always sent;
    /// reloadResult stays null when the client never becomes ready.
    /// </summary>
    private async Task OnVideoSettingsAsync(JsonElement root)
    {
        var prms = root.TryGetProperty("params", out var p) ? p : root;
        var result = VideoRegistrySettings.ApplyFromJson(prms);

        var reload = true;
        // Only a literal JSON false disables the reload; "false" as a string or 0 still reloads.
        if (prms.ValueKind == JsonValueKind.Object &&
            prms.TryGetProperty("reload", out var r) &&
            r.ValueKind == JsonValueKind.False)
        {
            reload = false;
        }

        JsonNode? reloadResult = null;
        if (reload)
        {
            HelperClient? client;
            bool streaming;
            lock (_videoClientLock)
            {
                streaming = _videoStreamingWanted;
                client = _activeVideoClient;
            }
            // With no active stream, nothing is reloaded and the reply carries
            // {"skipped":"inactive"}.
            if (!streaming)
            {
                reloadResult = new JsonObject { ["skipped"] = "inactive" };
            }
            else
            {
                client ??= VideoClient;
                if (await EnsureVideoClientReadyAsync(client, "capture.reloadSettings").ConfigureAwait(false))
                {
                    try
                    {
                        var rel = await client.CallAsync("capture.reloadSettings").ConfigureAwait(false);
                        reloadResult = JsonSerializer.SerializeToNode(rel, AgentJsonContext.Default.JsonElement);
                    }
                    catch (Exception ex)
                    {
                        reloadResult = new JsonObject { ["error"] = ex.Message };
                    }
                }
            }
        }

        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "video:settings",
            ["result"] = result,
            ["reload"] = reload,
            ["reloadResult"] = reloadResult
        }));
    }

    /// <summary>
    /// Reports a source exit to the operator only while streaming is wanted; an exit while idle is
    /// ignored.
    /// </summary>
    public void NotifyVideoSourceCrashed(string sourceName)
    {
        if (!_videoStreamingWanted) return;
        _log.Warn($"[video] source {sourceName} terminée pendant un flux actif — remontée video:error à l'opérateur.");
        EmitVideoError("encoder_crashed",
            "Le flux vidéo a été interrompu (l'encodeur a planté). Relance automatique en cours.",
            $"{sourceName}_exited_during_stream");
    }

    /// <summary>
    /// Send failures are caught and logged, so the failure paths that call this cannot throw from
    /// it.
    /// </summary>
    private void EmitVideoError(string code, string message, string reason)
    {
        try
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "video:error",
                ["code"] = code,
                ["message"] = message,
                ["reason"] = reason
            }));
        }
        catch (Exception ex)
        {
            _log.Warn($"[video] émission video:error échouée : {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the subscriber whose start failed, then clears the wanted flag unless a video:start
    /// from the source was already recorded.
    /// </summary>
    private void ResetVideoStateAfterFailedStart(JsonElement root)
    {
        var subId = GetVideoSubscriberId(root);
        lock (_videoSubscribersLock)
        {
            if (subId.Length > 0 && _videoSubscribers.Remove(subId))
                _log.Info($"[video] subscriber {subId} retiré après start échoué, remaining={_videoSubscribers.Count}");
        }
        ClearVideoStreamingWantedIfUnconfirmed();
    }

    // Sans video:start confirmé par la source, le flux n'est plus voulu : un nouveau start repart de zéro.
    private void ClearVideoStreamingWantedIfUnconfirmed()
    {
        bool confirmed;
        // The two locks are taken one after the other and never nested.
        lock (_videoSubscribersLock) { confirmed = _lastVideoStartJson is not null; }
        if (confirmed) return;
        lock (_videoClientLock) { _videoStreamingWanted = false; }
    }

    // Abonné vidéo : "peer:<fromPeerId>" (purgé par session:state), sinon "op:<operatorId>", sinon vide.
    private static string GetVideoSubscriberId(JsonElement root)
    {
        // Whitespace-only ids are ignored, so a blank fromPeerId falls through to operatorId.
        if (root.TryGetProperty("fromPeerId", out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
            return "peer:" + p.GetString();
        if (root.TryGetProperty("operatorId", out var o) && o.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(o.GetString()))
            return "op:" + o.GetString();
        return "";
    }

    // Avec un envoi binaire disponible, la source émet ses chunks en binaire (params.binaryVideo).
    private JsonElement InjectBinaryVideoFlag(JsonElement root)
    {
        if (_sendBinaryPooled is null && _sendBinary is null) return root;
        // The root is converted to a mutable node; a non-object params, such as an array, is
        // replaced by an object holding only binaryVideo=true.
        var msg = (JsonObject)ToJsonNode(root);
        if (msg["params"] is JsonObject prms) prms["binaryVideo"] = true;
        else msg["params"] = new JsonObject { ["binaryVideo"] = true };
        return JsonSerializer.SerializeToElement(msg, AgentJsonContext.Default.JsonObject);
    }

    // Sonde la source avant un start : bureau sécurisé actif et capture non autorisée → video:error.
    private async Task<bool> EnsureVideoStartAllowedAsync(HelperClient client, string source)
    {
        // Source non prête : la suite du start attend le ready et remonte l'erreur.
        if (!client.IsReady || SecureDesktopCaptureEnabled) return true;
        try
        {
            // Only an explicit secureDesktop=true refuses the start; a missing or false field, or
            // a failed probe, lets it proceed.
            var probe = await client.CallAsync("capability.probe").ConfigureAwait(false);
            if (!(probe.TryGetProperty("secureDesktop", out var sd) && sd.ValueKind == JsonValueKind.True)) return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"[video] {source} : sonde avant start échouée : {ex.Message}");
            return true;
        }
        _log.Warn($"[video] {source} start refusé : bureau sécurisé actif, capture non autorisée.");
        EmitVideoError("secure_desktop", "Capture indisponible : bureau sécurisé actif.", "secure_desktop_capture_disabled");
        return false;
    }

    /// <summary>
    /// Waits up to VideoClientReadyTimeout for the client. It returns false and logs on a timeout
    /// or an exception, and callers then drop the action.
    /// </summary>
    private async Task<bool> EnsureVideoClientReadyAsync(HelperClient client, string? action)
    {
        if (client.IsReady) return true;

        _log.Info($"[video] attente ready {VideoSourceName(client)} avant {action ?? "control"}...");
        try
        {
            if (await client.WaitUntilReadyAsync(VideoClientReadyTimeout).ConfigureAwait(false))
                return true;
        }
        catch (Exception ex)
        {
            _log.Warn($"[video] attente ready {VideoSourceName(client)} échouée avant {action ?? "control"} : {ex.Message}");
            return false;
        }

        _log.Warn($"[video] {action ?? "control"} ignore : {VideoSourceName(client)} non prêt après {VideoClientReadyTimeout.TotalSeconds:0}s");
        return false;
    }

    /// <summary>
    /// Counts subscribers so that one capture is shared. The first start is forwarded, subject to
    /// debounce. A late subscriber to a confirmed stream gets the stored video:start bytes and a
    /// keyframe instead. A stop is forwarded only when the last subscriber leaves.
    /// </summary>
    private bool ShouldForwardVideoControl(JsonElement root, string? action)
    {
        var subId = GetVideoSubscriberId(root);
        switch (action)
        {
            case "start":
                if (subId.Length > 0)
                {
                    bool first;
                    byte[]? lastStart;
                    int subCount;
                    bool wanted;
                    lock (_videoSubscribersLock)
                    {
                        // first is taken before the add, so it reflects whether anyone was already
                        // subscribed.
                        first = _videoSubscribers.Count == 0;
                        _videoSubscribers.Add(subId);
                        subCount = _videoSubscribers.Count;
                        _log.Info($"[video] subscriber start {subId}, count={_videoSubscribers.Count}");
                        lastStart = first ? null : _lastVideoStartJson;
                    }

                    if (first)
                        return !IsDebouncedVideoControl(ref _lastVideoStartTicks, VideoControlDebounceMs, "start");
                    lock (_videoClientLock)
                    {
                        wanted = _videoStreamingWanted;
                    }
                    // A non-empty set with streaming not wanted points to stale entries, so the
                    // start is forwarded as a real start.
                    if (!wanted)
                    {
                        _log.Warn($"[video] subscriber {subId} sur set non vide mais capture inactive (fantômes ?) — démarrage réel, count={subCount}");
                        return !IsDebouncedVideoControl(ref _lastVideoStartTicks, VideoControlDebounceMs, "start");
                    }
                    // Without a recorded video:start, the stream is unconfirmed, so a real start
                    // is forwarded again.
                    if (lastStart == null)
                    {
                        _log.Warn($"[video] subscriber {subId} : flux non confirmé (aucun video:start mémorisé) — démarrage réel pour re-tenter/diagnostiquer, count={subCount}");
                        return !IsDebouncedVideoControl(ref _lastVideoStartTicks, VideoControlDebounceMs, "start");
                    }
                    _log.Info($"[video] subscriber tardif {subId} — re-publication video:start + keyframe");
                    // The cached start message is sent as-is and the control is not forwarded, so
                    // the capture is not restarted for a late joiner.
                    _send(lastStart);
                    RequestVideoKeyframeForLateSubscriber();
                    return false;
                }
                // A start without a subscriber id skips counting and is only debounced.
                return !IsDebouncedVideoControl(ref _lastVideoStartTicks, VideoControlDebounceMs, "start");

            case "stop":
                if (subId.Length > 0)
                {
                    lock (_videoSubscribersLock)
                    {
                        // A stop for an id that is not registered is dropped, so it cannot end a
                        // stream still used by others.
                        if (!_videoSubscribers.Remove(subId))
                        {
                            _log.Info($"[video] stop ignoré pour subscriber inconnu {subId}, count={_videoSubscribers.Count}");
                            return false;
                        }

                        _log.Info($"[video] subscriber stop {subId}, remaining={_videoSubscribers.Count}");
                        // With subscribers A and B, stopping A leaves 1 and returns false;
                        // stopping B leaves 0 and forwards, unless debounced.
                        return _videoSubscribers.Count == 0 && !IsDebouncedVideoControl(ref _lastVideoStopTicks, VideoControlDebounceMs, "stop");
                    }
                }
                else
                {
                    // A stop without an id clears every subscriber and is forwarded, subject to
                    // debounce.
                    lock (_videoSubscribersLock) { _videoSubscribers.Clear(); }
                    return !IsDebouncedVideoControl(ref _lastVideoStopTicks, VideoControlDebounceMs, "stop");
                }

            case "update":
                // Updates use their own timestamp, so they never suppress a start or a stop.
                return !IsDebouncedVideoControl(ref _lastVideoUpdateTicks, VideoControlDebounceMs, "update");

            // Any other action is forwarded without filtering.
            default:
                return true;
        }
    }

    /// <summary>
    /// Fire-and-forget keyframe request for a late subscriber, skipped when streaming is not wanted
    /// or the client is not ready.
    /// </summary>
    private void RequestVideoKeyframeForLateSubscriber()
    {
        HelperClient? videoClient;
        bool wanted;
        lock (_videoClientLock)
        {
            wanted = _videoStreamingWanted;
            videoClient = _activeVideoClient;
        }

        if (!wanted)
        {
            _log.Info("[video] keyframe tardif ignoré : capture inactive.");
            return;
        }

        videoClient ??= VideoClient;
        if (!videoClient.IsReady)
        {
            _log.Info("[video] keyframe tardif ignoré : client vidéo non prêt.");
            return;
        }

        // The continuation runs only when the call faults, since completed and canceled tasks are
        // excluded, so only failures are logged.
        _ = videoClient.CallAsync("video.keyframe")
            .ContinueWith(t =>
            {
                _log.Warn("[video] keyframe tardif échoué : " + t.Exception?.GetBaseException().Message);
            }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

        _log.Info("[video] keyframe tardif demandée → Helper video.keyframe");
    }

    /// <summary>
    /// True when params holds an object sourceRect and no numeric fps, maxWidth or bitrate.
    /// {"sourceRect":{...}} is true, while {"sourceRect":{...},"fps":30} is false.
    /// </summary>
    private static bool IsSourceRectOnlyUpdate(JsonElement root)
    {
        if (!root.TryGetProperty("params", out var p) || p.ValueKind != JsonValueKind.Object)
            return false;

        if (!(p.TryGetProperty("sourceRect", out var rect) &&
              rect.ValueKind == JsonValueKind.Object))
            return false;

        var hasEncodePatch =
            (p.TryGetProperty("fps", out var fps) && fps.ValueKind == JsonValueKind.Number) ||
            (p.TryGetProperty("maxWidth", out var maxWidth) && maxWidth.ValueKind == JsonValueKind.Number) ||
            (p.TryGetProperty("bitrate", out var bitrate) && bitrate.ValueKind == JsonValueKind.Number);

        return !hasEncodePatch;
    }

    /// <summary>
    /// Suppresses a repeat within debounceMs of the last accepted call, and a value of zero or less
    /// disables it. With 500 ms, a start at 0 is accepted, one at 300 ms is suppressed without
    /// moving the timestamp, and one at 600 ms is accepted.
    /// </summary>
    private bool IsDebouncedVideoControl(ref long lastTicks, int debounceMs, string action)
    {
        if (debounceMs <= 0) return false;
        var now = DateTime.UtcNow.Ticks;
        var previous = Interlocked.Read(ref lastTicks);
        if (previous > 0 && (now - previous) < debounceMs * TimeSpan.TicksPerMillisecond)
        {
            _log.Info($"[video] {action} debounce ignore ({debounceMs}ms)");
            return true;
        }
        Interlocked.Exchange(ref lastTicks, now);
        return false;
    }

    private HelperClient SelectVideoClientForControl(string? action)
    {
        // A stop goes to the active client so that it reaches the source that started the stream;
        // other actions target the default VideoClient.
        var target = action == "stop" ? (_activeVideoClient ?? VideoClient) : VideoClient;
        if (action is "start" or "update")
        {
            lock (_videoClientLock)
            {
                // Switching sources records the change time and resets the last chunk timestamp to
                // -1.
                if (!ReferenceEquals(_activeVideoClient, target))
                {
                    _activeVideoClient = target;
                    _videoSourceChangeTicks = DateTime.UtcNow.Ticks;
                    _lastVideoChunkTsUs = -1;
                    _log.Info("[video] source active sélectionnée: " + VideoSourceName(target));
                }
                _videoStreamingWanted = true;
            }
        }
        else if (action == "stop")
        {
            lock (_videoClientLock)
            {
                // Stop clears the wanted flag but leaves the active client in place for later
                // stops and keyframes.
                _videoStreamingWanted = false;
            }
        }
        return target;
    }
}
