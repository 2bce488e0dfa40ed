using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Agent.Tray;
using RenveTor.Agent.Shadow;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

public sealed partial class MessageRouter : IDisposable
{
    // ── unattended:stop — l'opérateur termine proprement une session unattended ──
    private void OnUnattendedStop(JsonElement root)
    {
        try
        {
            string? shadowId = root.TryGetProperty("shadowId", out var sid) ? sid.GetString() : null;
            if (string.IsNullOrEmpty(shadowId))
            {
                _log.Warn("[router] unattended:stop sans shadowId");
                return;
            }
            // Both managers are asked to stop the same id. The audit ok field ORs the two results,
            // so it is true when either one stopped the session.
            bool ok = _shadowManager?.Stop(shadowId) ?? false;
            // Aussi arrêter le loopback RDS s'il tourne (flavor RDP-RDS / RDPWRAP-HYBRID).
            bool rdsOk = _rdsLoopbackManager?.Stop(shadowId) ?? false;
            _log.Info($"[router] unattended:stop ok={ok} rdsOk={rdsOk} shadowId={shadowId}");
            // A missing manager counts as false through ?? rather than throwing, so the audit
            // still records the attempt.
            _audit?.RdsEvent("unattended_stop", new JsonObject { ["shadowId"] = shadowId, ["ok"] = ok || rdsOk, ["rdsOk"] = rdsOk });
        }
        catch (Exception ex)
        {
            _log.Warn("[router] unattended:stop exception: " + ex.Message);
            _audit?.RdsEvent("unattended_stop", new JsonObject { ["ok"] = false, ["error"] = ex.Message });
        }
    }

    // ── Émet rds:shadow_mode ──
    private void EmitShadowMode(string mode, int port)
    {
        var obj = new JsonObject
        {
            ["type"] = "rds:shadow_mode",
            ["mode"] = mode,
            ["port"] = port,
        };
        // requestId is added only while a shadow-server request id is held, so the message may go
        // out without it.
        if (_shadowServerRequestId is not null)
        {
            obj["requestId"] = _shadowServerRequestId;
        }
        _send(SerializeJsonObject(obj));
    }

    // ── rds:shadow_stop — l'opérateur ferme explicitement une session shadow ──
    private void OnRdsShadowStop(JsonElement root)
    {
        try
        {
            string? shadowId = root.TryGetProperty("shadowId", out var sid) ? sid.GetString() : null;
            if (string.IsNullOrEmpty(shadowId))
            {
                _log.Warn("[router] rds:shadow_stop sans shadowId");
                return;
            }
            // Arrêter les 3 flavors possibles (ShadowSessionManager, ShadowServerManager, RdsLoopbackManager).
            // Appeller Stop sur les deux non-initiés no-op (return false) — c'est le chemin voulu.
            bool rdpOk = _shadowManager?.Stop(shadowId) ?? false;
            bool shadowServerOk = _shadowServerManager?.Stop(shadowId) ?? false;
            bool rdsOk = _rdsLoopbackManager?.Stop(shadowId) ?? false;
            _log.Info($"[router] rds:shadow_stop ok={rdpOk} shadowServerOk={shadowServerOk} rdsOk={rdsOk} shadowId={shadowId}");
            _audit?.RdsEvent("rds_shadow_stop", new JsonObject {
                ["shadowId"] = shadowId, ["ok"] = rdpOk || shadowServerOk || rdsOk,
                ["shadowServerOk"] = shadowServerOk, ["rdsOk"] = rdsOk });
            // Pas d'ack explicite.
        }
        catch (Exception ex)
        {
            _log.Warn("[router] rds:shadow_stop exception: " + ex.Message);
            _audit?.RdsEvent("rds_shadow_stop", new JsonObject { ["ok"] = false, ["error"] = ex.Message });
        }
    }

    // ── rds:shadow_start / unattended:request_access : démarre un shadow, répond par rds:shadow_mode ──
    private void OnRdsShadowStart(JsonElement root) => StartShadow(root, "rds_shadow_start");

    private void OnUnattendedRequestAccess(JsonElement root) => StartShadow(root, "unattended_request_access");

    private void StartShadow(JsonElement root, string action)
    {
        var requestId = GetJsonString(root, "requestId", "");
        _shadowServerRequestId = requestId.Length > 0 ? requestId : null;
        ShadowCredentials creds;
        int? sessionId;
        try
        {
            creds = new ShadowCredentials
            {
                Username = GetJsonString(root, "username", ""),
                Domain = GetJsonString(root, "domain", ""),
                Password = root.TryGetProperty("password", out var pwEl) && pwEl.ValueKind == JsonValueKind.String ? pwEl.GetString() : "",
            };
            sessionId = root.TryGetProperty("sessionId", out var sidEl) && sidEl.ValueKind == JsonValueKind.Number ? sidEl.GetInt32() : null;
        }
        catch (Exception ex)
        {
            ReportShadowStart(action, ShadowResult.Failed(ex.Message), "none", 0);
            return;
        }
        int width = GetJsonInt(root, "width", 1920, 640, 7680);
        int height = GetJsonInt(root, "height", 1080, 480, 4320);

        _rdsLoopbackManager ??= new RdsLoopbackManager(_log);
        _shadowManager ??= new ShadowSessionManager(_helper, _rdsLoopbackManager, _log);
        var server = _shadowServerManager ??= new ShadowServerManager(_rdsLoopbackManager, _shadowManager);
        // Le loopback RDS attend jusqu'à 30 s la connexion : hors de la boucle des messages.
        _ = Task.Run(() =>
        {
            try
            {
                var (result, mode, port) = server.Start(creds, sessionId, width, height);
                ReportShadowStart(action, result, mode, port);
            }
            catch (Exception ex)
            {
                ReportShadowStart(action, ShadowResult.Failed(ex.Message), "none", 0);
            }
        });
    }

    private void ReportShadowStart(string action, ShadowResult result, string mode, int port)
    {
        _log.Info($"[router] {action} ok={result.Success} mode={mode} shadowId={result.ShadowId} sessionId={result.SessionId} error={result.Error}");
        _audit?.RdsEvent(action, new JsonObject {
            ["shadowId"] = result.ShadowId, ["ok"] = result.Success, ["mode"] = mode,
            ["sessionId"] = result.SessionId, ["error"] = result.Error });
        EmitShadowMode(mode, port);
    }

    // ── rdp:list_sessions / rdp:close_session : sessions Windows de l'hôte (WTS) ──
    private void OnRdpListSessions(JsonElement root)
    {
        var sessions = new JsonArray();
        foreach (var s in (_rdsLoopbackManager ??= new RdsLoopbackManager(_log)).ListSessions())
        {
            sessions.Add(new JsonObject
            {
                ["sessionId"] = s.SessionId, ["userName"] = s.UserName, ["domainName"] = s.DomainName,
                ["state"] = s.State, ["sessionName"] = s.SessionName, ["isConsole"] = s.IsConsole,
            });
        }
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "rdp:list_sessions:result",
            ["requestId"] = GetJsonString(root, "requestId", ""),
            ["sessions"] = sessions,
        }));
    }

    private void OnRdpCloseSession(JsonElement root)
    {
        int sessionId = GetJsonInt(root, "sessionId", -1, -1, int.MaxValue);
        bool ok = false;
        string? error = null;
        if (sessionId < 0) { error = "sessionId manquant"; }
        else
        {
            try
            {
                ok = (_rdsLoopbackManager ??= new RdsLoopbackManager(_log)).LogoffSession(sessionId);
                if (!ok) error = "logoff_failed";
            }
            catch (Exception ex) { error = ex.Message; }
        }
        _log.Info($"[router] rdp:close_session sessionId={sessionId} ok={ok} error={error}");
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "rdp:close_session:result",
            ["requestId"] = GetJsonString(root, "requestId", ""),
            ["sessionId"] = sessionId,
            ["ok"] = ok,
            ["error"] = error,
        }));
    }

    // rds:select_session — sélection de la session cible côté agent
    // avant le spawn du helper shadow. Respawn du Helper dans cette session ;
    // la prochaine rds:start utilisera cette session.
    private void OnRdsSelectSession(JsonElement root)
    {
        if (!root.TryGetProperty("sessionId", out var sidEl) ||
            sidEl.ValueKind != JsonValueKind.Number)
        {
            _log.Warn("[router] rds:select_session sans sessionId valide");
            return;
        }
        // The number is read as Int32 and then cast to uint. A non-integer or out-of-range number
        // throws before the try block, so no audit is written for it.
        uint sessionId = (uint)sidEl.GetInt32();
        _log.Info($"[router] rds:select_session → respawn Helper dans session {sessionId}");
        try
        {
            bool ok = _helper.RestartInSession(sessionId);
            if (!ok)
            {
                _log.Warn($"[router] rds:select_session refusé pour session {sessionId} (inactive ?)");
            }
            // The sessionId is cast back to int for JSON. fallbackSystem is read after the
            // restart, so it reflects the Helper's state after this attempt.
            _audit?.RdsEvent("rds_select_session", new JsonObject { ["sessionId"] = (int)sessionId, ["ok"] = ok, ["fallbackSystem"] = _helper.IsSystemFallback });
        }
        catch (Exception ex)
        {
            _log.Warn("[router] rds:select_session erreur : " + ex.Message);
            _audit?.RdsEvent("rds_select_session", new JsonObject { ["sessionId"] = (int)sessionId, ["ok"] = false, ["error"] = ex.Message });
        }
    }

    // ── Handler support:request ──
    // Décision du tray : auto-accept si son dernier état reçu est controlMode=auto et non busy ;
    // sinon la demande lui est soumise (refus sans tray ou sans réponse dans le délai de consentement).
    private async Task OnSupportRequestAsync(JsonElement root)
    {
        var tray = TrayServer;
        string operatorLabel = ResolveOperatorLabel(root.TryGetProperty("operator", out var opEl) ? opEl : null, fallback: "operator");
        bool approved = tray is not null && ((tray.ControlMode == "auto" && !tray.Busy)
            || await tray.RequestSupportDecisionAsync(operatorLabel, TimeSpan.FromSeconds(_hostPolicy.ConsentTimeoutSeconds)).ConfigureAwait(false));
        _log.Info($"[router] support:request operator={operatorLabel} approved={approved}");
        _send(SerializePayload(new SupportDecisionPayload("support:decision", approved)));
    }

    // ── Handler access:request ──
    // Dispatch selon level :
    //   - view / control     → HandleViewOrControlAccessAsync
    //   - privacyScreen      → consentement (si la politique l'exige) + Agent.Helper privacy.start
    //   - localInputBlock    → privacy écran actif (si exigé) + Agent.Helper inputBlock.start
    //   - autre              → denied (invalid_level)
    // Réponse : envoi d'un `access:decision` au Relay.
    private async Task OnAccessRequestAsync(JsonElement root)
    {
        string? level = root.TryGetProperty("level", out var lEl) ? lEl.GetString() : null;
        JsonElement? operatorEl = root.TryGetProperty("operator", out var opEl) ? opEl : null;
        // The label is worked out even when level is missing. Only the privacy and input-block
        // path uses it, as requestedBy.
        string operatorLabel = ResolveOperatorLabel(operatorEl, fallback: "operator");

        // The policy snapshot is read before the level is validated, so a request with no level
        // still reads the current snapshot and then only logs.
        var policy = ReadAccessPolicyFromRegistry();

        if (string.IsNullOrWhiteSpace(level))
        {
            _log.Warn($"[router] access:request sans level.");
            return;
        }

        _log.Info($"[router] access:request level={level}");

        try
        {
            switch (level)
            {
                case "view":
                case "control":
                    // Exceptions from either handler fall through to the catch below, which sends
                    // one fallback decision. An exception after a decision was already sent can
                    // therefore produce a second message.
                    await HandleViewOrControlAccessAsync(level, policy, operatorEl).ConfigureAwait(false);
                    break;

                case "privacyScreen":
                case "localInputBlock":
                    await HandlePrivacyOrInputBlockAsync(level, policy, operatorEl, operatorLabel).ConfigureAwait(false);
                    break;

                // Any unrecognised level, including a different case such as "View", is denied
                // without consulting the policy.
                default:
                    _send(SerializeJsonObject(new JsonObject
                    {
                        ["type"]      = "access:decision",
                        ["level"]     = level,
                        ["state"]     = "denied",
                        ["decidedBy"] = "agent",
                        ["reason"]    = "invalid_level:" + level,
                    }));
                    return;
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[router] access:request ({level}) échoué : {ex.Message} — fallback denied");
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = IsPrivacyOrInput(level) ? "off" : "denied",
                ["decidedBy"] = "agent",
                ["reason"]    = "helper_error: " + ex.Message,
            }));
        }
    }

    // ── Handler access:stop ──
    // L'opérateur arrête un niveau en cours. Seuls privacyScreen et localInputBlock
    // sont stoppables côté host ; view/control sont subordonnés au shadow/RDS.
    private async Task OnAccessStopAsync(JsonElement root)
    {
        string? level = root.TryGetProperty("level", out var lEl) ? lEl.GetString() : null;
        if (string.IsNullOrWhiteSpace(level))
        {
            _log.Warn($"[router] access:stop sans level.");
            return;
        }
        // view and control cannot be stopped here, so they are logged and dropped with no
        // access:decision sent back.
        if (!IsPrivacyOrInput(level))
        {
            _log.Warn($"[router] access:stop ignore level={level} (non stoppable côté host)");
            return;
        }

        try
        {
            if (level == "privacyScreen")
            {
                var resp = await _helper.CallAsync("privacy.stop").ConfigureAwait(false);
                // The state reports "denied" when stopping fails, so the requester can tell that
                // the screen may still be up.
                bool ok = resp.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"]      = "access:decision",
                    ["level"]     = level,
                    ["state"]     = ok ? "off" : "denied",
                    ["decidedBy"] = "user",
                    ["reason"]    = ok ? "privacy_stopped" : "privacy_stop_failed",
                }));
            }
            else // localInputBlock
            {
                var resp = await _helper.CallAsync("inputBlock.stop").ConfigureAwait(false);
                bool ok = resp.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"]      = "access:decision",
                    ["level"]     = level,
                    ["state"]     = ok ? "off" : "denied",
                    ["decidedBy"] = "user",
                    ["reason"]    = ok ? "input_block_stopped" : "input_block_stop_failed",
                }));
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[router] access:stop ({level}) échoué : {ex.Message}");
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = "denied",
                ["decidedBy"] = "agent",
                ["reason"]    = "helper_error: " + ex.Message,
            }));
        }
    }

    // ── view / control : mode de consentement de la politique (vue, contrôle) ──
    // "never" : accordé sans invite ; sinon consent.request au Helper, délai selon la politique.
    private async Task HandleViewOrControlAccessAsync(
        string level,
        (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int PowerHoldMaxMinutes) policy,
        JsonElement? operatorEl)
    {
        var mode = level == "control" ? policy.Allowed : policy.Effective;
        string decision = "approved", decidedBy = "policy";
        if (!string.Equals(mode, "never", StringComparison.OrdinalIgnoreCase))
        {
            decision = await AskConsentAsync(level, policy, operatorEl).ConfigureAwait(false);
            decidedBy = "user";
        }
        // Sans réponse dans le délai, seule la politique timeoutAction="approve" accorde.
        bool approved = string.Equals(decision, "approved", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(decision, "timeout", StringComparison.OrdinalIgnoreCase)
                && string.Equals(policy.TimeoutAction, "approve", StringComparison.OrdinalIgnoreCase));
        SetAccessConsent(level, approved);
        _log.Info($"[router] access:request {level} → {(approved ? "granted" : "denied")} ({decidedBy}, mode={mode})");
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"]      = "access:decision",
            ["level"]     = level,
            ["state"]     = approved ? "granted" : "denied",
            ["decidedBy"] = decidedBy,
            ["reason"]    = decidedBy == "policy" ? "consent_not_required" : "consent_" + decision.ToLowerInvariant(),
        }));
    }

    /// <summary>
    /// Met à jour les flags <c>_viewApproved</c>/<c>_controlApproved</c> selon le level.
    /// <c>control</c> accordé implique <c>view</c> ; <c>view</c> retiré retire aussi
    /// <c>control</c>. Le privacy ne touche ni <c>_viewApproved</c> ni
    /// <c>_controlApproved</c>.
    /// </summary>
    private void SetAccessConsent(string level, bool approved)
    {
        if (string.Equals(level, "control", StringComparison.OrdinalIgnoreCase))
        {
            // Granting control also grants view, but revoking control leaves view as it was. For
            // example, control=false after control=true keeps _viewApproved true.
            _controlApproved = approved;
            if (approved) { _viewApproved = true; }
        }
        else if (string.Equals(level, "view", StringComparison.OrdinalIgnoreCase))
        {
            // Revoking view also clears control, so control is never left approved while view is
            // not.
            _viewApproved = approved;
            if (!approved) { _controlApproved = false; }
        }
        // privacy/localInputBlock : SkIP intentionnel — l'opérateur n'a
        // toujours pas de control réel tant qu'il n'a pas autorisé `control`.
        // L'effet "block local input" est donné par le Helper IPC, pas par
        // `_viewApproved`/`_controlApproved` du moteur shadow.
    }

    // ── privacyScreen / localInputBlock : Helper IPC direct ──
    private async Task HandlePrivacyOrInputBlockAsync(
        string level,
        (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int PowerHoldMaxMinutes) policy,
        JsonElement? operatorEl,
        string requestedBy)
    {
        // ── privacyScreen ──
        if (level == "privacyScreen")
        {
            if (!policy.PrivacyAllowed)
            {
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"]      = "access:decision",
                    ["level"]     = level,
                    ["state"]     = "denied",
                    ["decidedBy"] = "policy",
                    ["reason"]    = "policy_disallowed",
                }));
                return;
            }

            bool consentGranted;
            if (policy.PrivacyConsentRequired)
            {
                consentGranted = await RequestConsentIfNeededAsync(level, policy, operatorEl).ConfigureAwait(false);
            }
            else
            {
                consentGranted = true;
            }

            if (!consentGranted)
            {
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"]      = "access:decision",
                    ["level"]     = level,
                    ["state"]     = "denied",
                    ["decidedBy"] = "user",
                    ["reason"]    = "user_clicked_deny_or_timeout",
                }));
                return;
            }

            // privacy.start is called only after the policy and consent checks pass. The Helper is
            // asked to end the screen on its own after 1800 s (30 min).
            var requestPrivacy = new JsonObject
            {
                ["ttlSeconds"]  = 1800,  // 30 min hard cap safety
                ["requestedBy"] = requestedBy,
            };
            var resp = await _helper.CallAsync("privacy.start", requestPrivacy).ConfigureAwait(false);
            // Only a JSON true in "ok" counts as success. A missing value, "true" as a string, or
            // 1 all report denied with decidedBy=agent.
            bool privacyOk = resp.TryGetProperty("ok", out var privacyOkEl) && privacyOkEl.ValueKind == JsonValueKind.True;
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = privacyOk ? "on" : "denied",
                ["decidedBy"] = privacyOk ? "user" : "agent",
                ["reason"]    = privacyOk ? "privacy_started" : "privacy_start_failed",
            }));
            return;
        }

        // ── localInputBlock ──
        // Selon la politique, exige que le privacy écran soit déjà actif.
        if (!policy.BlockAllowed)
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = "denied",
                ["decidedBy"] = "policy",
                ["reason"]    = "policy_disallowed",
            }));
            return;
        }
        // privacyScreenMissing ends up true only when policy requires
        // a privacy screen and none is active, and in that case the request is denied. If policy
        // does not require it, the status call is never made.
        bool privacyScreenMissing = policy.BlockRequiresPrivacy;
        if (privacyScreenMissing)
        {
            // A failed privacy.status call counts as inactive, so with BlockRequiresPrivacy set, a
            // Helper error leads to a privacy_screen_required denial rather than a block.
            privacyScreenMissing = !await IsPrivacyScreenActiveAsync().ConfigureAwait(false);
        }
        if (privacyScreenMissing)
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = "denied",
                ["decidedBy"] = "policy",
                ["reason"]    = "privacy_screen_required",
            }));
            return;
        }

        // RequestConsentIfNeededAsync returns true at once for any level other than privacyScreen.
        // At present this call therefore never prompts for localInputBlock and never takes the
        // deny branch.
        if (!await RequestConsentIfNeededAsync(level, policy, operatorEl).ConfigureAwait(false))
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]      = "access:decision",
                ["level"]     = level,
                ["state"]     = "denied",
                ["decidedBy"] = "user",
                ["reason"]    = "user_clicked_deny_or_timeout",
            }));
            return;
        }

        // The Helper is asked to release the input block on its own after 900 s (15 min), half the
        // privacy screen's 1800 s.
        var inputBlockResp = await _helper.CallAsync("inputBlock.start", new JsonObject
        {
            ["ttlSeconds"] = 900,  // 15 min hard cap safety
        }).ConfigureAwait(false);
        bool inputOk = inputBlockResp.TryGetProperty("ok", out var inputOkEl) && inputOkEl.ValueKind == JsonValueKind.True;
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"]      = "access:decision",
            ["level"]     = level,
            ["state"]     = inputOk ? "on" : "denied",
            ["decidedBy"] = inputOk ? "user" : "agent",
            ["reason"]    = inputOk ? "input_block_started" : "input_block_start_failed",
        }));
    }

    /// <summary>
    /// Demande le consentement local via Agent.Helper (<c>consent.request</c>).
    /// Seul <c>privacyScreen</c> le requiert, et uniquement si la politique l'exige ;
    /// sinon le consentement est accordé.
    /// </summary>
    private async Task<bool> RequestConsentIfNeededAsync(
        string level,
        (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int PowerHoldMaxMinutes) policy,
        JsonElement? operatorEl)
    {
        // The comparison ignores case, but the dispatcher's switch matches "privacyScreen"
        // exactly. In practice only that exact spelling reaches this point.
        bool needs = string.Equals(level, "privacyScreen", StringComparison.OrdinalIgnoreCase)
                  && policy.PrivacyConsentRequired;
        if (!needs) { return true; }

        // Only "approved", in any case, grants consent.
        return string.Equals(await AskConsentAsync(level, policy, operatorEl).ConfigureAwait(false), "approved", StringComparison.OrdinalIgnoreCase);
    }

    // consent.request au Helper ; renvoie sa décision ("approved", "denied", "timeout"...).
    private async Task<string> AskConsentAsync(
        string level,
        (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int PowerHoldMaxMinutes) policy,
        JsonElement? operatorEl)
    {
        var p = new JsonObject
        {
            ["level"]         = level,
            ["timeoutSeconds"] = policy.TimeoutSeconds,
            ["timeoutAction"]  = policy.TimeoutAction,
            ["operator"]       = operatorEl.HasValue
                ? JsonSerializer.SerializeToNode(operatorEl.Value, AgentJsonContext.Default.JsonElement)
                : null,
        };

        var resp = await _helper.CallAsync("consent.request", p).ConfigureAwait(false);
        // A missing decision property, or a null string in it, counts as "denied".
        return resp.TryGetProperty("decision", out var dec) ? dec.GetString() ?? "denied" : "denied";
    }

    /// <summary>
    /// Interroge Agent.Helper pour savoir si un écran de confidentialité est actif
    /// (portail d'autorisation pour localInputBlock).
    /// </summary>
    private async Task<bool> IsPrivacyScreenActiveAsync()
    {
        try
        {
            var resp = await _helper.CallAsync("privacy.status").ConfigureAwait(false);
            return resp.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            _log.Warn("[router] privacy.status échoué : " + ex.Message);
            return false;
        }
    }

    private static bool IsPrivacyOrInput(string level)
        => string.Equals(level, "privacyScreen", StringComparison.OrdinalIgnoreCase)
        || string.Equals(level, "localInputBlock", StringComparison.OrdinalIgnoreCase);

    private string ResolveOperatorLabel(JsonElement? operatorEl, string fallback)
    {
        // The order is displayName, then "first last" trimmed, then id, then the fallback. A blank
        // value at each step falls through to the next; for example, firstName "Ann" with lastName
        // "" gives "Ann".
        if (!operatorEl.HasValue || operatorEl.Value.ValueKind != JsonValueKind.Object)
        { return fallback; }

        var opEl = operatorEl.Value;
        if (opEl.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String)
        {
            string? name = dn.GetString();
            if (!string.IsNullOrWhiteSpace(name)) { return name!; }
        }
        // Both names must be JSON strings for this step to be tried. If only one is present, the
        // step is skipped.
        if (opEl.TryGetProperty("firstName", out var fn) && fn.ValueKind == JsonValueKind.String &&
            opEl.TryGetProperty("lastName",  out var ln) && ln.ValueKind == JsonValueKind.String)
        {
            string combined = (fn.GetString() + " " + ln.GetString()).Trim();
            if (!string.IsNullOrWhiteSpace(combined)) { return combined; }
        }
        if (opEl.TryGetProperty("id", out var pid) && pid.ValueKind == JsonValueKind.String)
        {
            string? name = pid.GetString();
            if (!string.IsNullOrWhiteSpace(name)) { return name!; }
        }
        return fallback;
    }

    // ── trace:start — l'opérateur active la capture de trace ──
    private void HandleTraceStart(JsonElement root)
    {
        // Lit la politique de trace.
        var (allowed, allowBodies) = ReadTracePolicyFromRegistry();
        if (!allowed)
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"]   = "agent:trace:denied",
                ["reason"] = "host_policy_trace_forbidden",
            }));
            return;
        }

        // The operator's bodies request is passed along together with the policy's allowBodies, so
        // it is _trace.Start that reconciles the two.
        bool bodiesRequested = root.TryGetProperty("bodies", out var bEl) && bEl.ValueKind == JsonValueKind.True;
        string? filterType = root.TryGetProperty("filter", out var fEl) &&
                             fEl.ValueKind == JsonValueKind.Object &&
                             fEl.TryGetProperty("type", out var ftEl) &&
                             ftEl.ValueKind == JsonValueKind.String
            ? ftEl.GetString()
            : null;
        // A missing or non-numeric ttlMs is passed as 0. GetInt32 throws if the number does not
        // fit in Int32 or has a fraction.
        int ttlMs = root.TryGetProperty("ttlMs", out var tEl) && tEl.ValueKind == JsonValueKind.Number
            ? tEl.GetInt32()
            : 0;

        _trace.Start(bodiesRequested, filterType, ttlMs, allowBodies);
    }

    /// <summary>
    /// Lit TraceAllowed + TraceBodiesAllowed depuis HKLM\SOFTWARE\Policies\RenveTor\Host
    /// (priorité GPO) puis HKLM\SOFTWARE\RenveTor\Host.
    /// Défauts : allowed=true, allowBodies=false.
    /// </summary>
    private static (bool Allowed, bool AllowBodies) ReadTracePolicyFromRegistry()
    {
        // Outside Windows there is no registry, so the documented defaults are returned. Any
        // registry exception gives the same defaults.
        if (!OperatingSystem.IsWindows()) { return (true, false); }
        try
        {
            using var gpo = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\RenveTor\Host");
            using var loc = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\RenveTor\Host");
            // A GPO value takes priority over the local key, and only an absent or unparsable
            // value falls through. For example, GPO TraceAllowed=0 with local=1 gives
            // allowed=false.
            int allow = ReadIntFromRegistry(gpo, "TraceAllowed") ?? ReadIntFromRegistry(loc, "TraceAllowed") ?? 1;
            int bodies = ReadIntFromRegistry(gpo, "TraceBodiesAllowed") ?? ReadIntFromRegistry(loc, "TraceBodiesAllowed") ?? 0;
            // Any nonzero value counts as enabled, so 2 or -1 allow tracing just as 1 does.
            return (allow != 0, bodies != 0);
        }
        catch { return (true, false); }
    }

    /// <summary>
    /// Recharge la HostEnforcementPolicy depuis la registry HKLM, sans reboot
    /// du service Agent. En cas d'échec, l'instantané précédent est conservé.
    /// </summary>
    private void ReloadHostPolicy()
    {
        try
        {
            // The field is replaced only after Load returns, so a failed load leaves the earlier
            // snapshot in use.
            _hostPolicy = HostEnforcementPolicy.Load();
            _log.Info($"[router] HostPolicy rechargée (view={_hostPolicy.ViewConsentMode} " +
                $"control={_hostPolicy.ControlConsentMode} enforceTool={_hostPolicy.EnforceToolConsent} " +
                $"enforceGates={_hostPolicy.EnforceAccessGates}).");
        }
        catch (Exception ex)
        {
            _log.Warn("[router] ReloadHostPolicy échoué : " + ex.Message + " (instantané conservé).");
        }
    }

    /// <summary>
    /// Lit la politique d'accès depuis l'instantané <see cref="HostEnforcementPolicy"/>.
    /// Équivaut à <c>HostEnforcementPolicy.AsAccessTuple</c>.
    /// </summary>
    private (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int PowerHoldMaxMinutes) ReadAccessPolicyFromRegistry()
    {
        var (view, control, timeout, action, privacy, privacyConsent, block, (blockRequiresPrivacy, powerHold)) = _hostPolicy.AsAccessTuple();
        return (view, control, timeout, action, privacy, privacyConsent, block, blockRequiresPrivacy, powerHold);
    }

    private static int? ReadIntFromRegistry(Microsoft.Win32.RegistryKey key, string name)
    {
        // OpenSubKey returns null when the key is absent, which is why null is treated as "no
        // value" here.
        if (key is null) { return null; }
        var raw = key.GetValue(name);
        return raw switch
        {
            int i       => i,
            long l      => (int)Math.Clamp(l, int.MinValue, int.MaxValue),
            string s    when int.TryParse(s, out var p) => p,
            _ => null,
        };
    }

    private (string Effective, string Allowed) ReadConsentModesFromPolicyRegistry()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        try
        {
            var snapshot = ReadAccessPolicyFromRegistry();
            return (snapshot.Effective, snapshot.Allowed);
        }
        catch (Exception ex)
        {
            _log.Warn("[router] policy registry read échoué : " + ex.Message);
            return (null, null);
        }
    }

    /// <summary>
    /// Wire des topics live pull. L'AA s'abonne à un topic ; ce handler ne
    /// gère QUE subscribe/unsubscribe.
    /// Format body :
    ///   { "topic": "PANEL_PROCESSES", "interval": 3000, "params"?: { ... } }
    /// </summary>
    private void OnPanelSubscribe(JsonElement root)
    {
        var body = Body(root);
        string topic = body.TryGetProperty("topic", out var tEl) ? tEl.GetString() ?? "" : "";
        // If interval is present but not a number, GetInt32 throws. The 3000 ms default applies
        // only when the property is absent.
        int interval = body.TryGetProperty("interval", out var iEl) ? iEl.GetInt32() : 3000;
        // A missing params value is passed as a default JsonElement, whose ValueKind is Undefined.
        JsonElement parameters = body.TryGetProperty("params", out var pEl) ? pEl : default;
        // A topic that is empty or null is ignored silently, without logging or subscribing.
        if (string.IsNullOrEmpty(topic)) { return; }
        _log.Info($"[router] live/panel/subscribe topic={topic} interval={interval}ms");
        _subscriptions.HandleSubscribe(topic, parameters, interval);
    }

    private void OnPanelUnsubscribe(JsonElement root)
    {
        var body = Body(root);
        string topic = body.TryGetProperty("topic", out var tEl) ? tEl.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(topic)) { return; }
        _log.Info($"[router] live/panel/unsubscribe topic={topic}");
        _subscriptions.HandleUnsubscribe(topic);
    }

    // ── Chat ────────────────────────────────────────────────────────

    private void OnChat(JsonElement root)
    {
        // If fromPeerId is present but JSON null, GetString returns null, and the ?? below
        // restores "operator".
        string from = root.TryGetProperty("fromPeerId", out var f) ? f.GetString() : "operator";
        string text = root.TryGetProperty("text", out var t)       ? t.GetString() : "";
        _log.Info($"[chat] {from}: {text}");
        TrayServer?.PushChat(from ?? "operator", "Opérateur", text ?? "");
    }

    // ── Elevation ───────────────────────────────────────────────────

    private async Task OnElevationRequestAsync(JsonElement root)
    {
        string? reason = root.TryGetProperty("reason", out var r) ? r.GetString() : null;
        _log.Info($"[router] elevation:request reason={reason}");
        // The operator is always told the request is unavailable. The tray notice that follows is
        // informational only.
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"]   = "elevation:status",
            ["state"]  = "unavailable",
            ["reason"] = "Agent C# ne supporte pas l'élévation de process — utiliser powershell_elevated_exec",
        }));
        TrayServer?.PushElevationRequested(reason ?? "Élévation demandée par l'opérateur", "Opérateur");
        // There is no asynchronous work in this method. This await only satisfies the async
        // signature.
        await Task.CompletedTask;
    }

    private void OnElevationClientConfirmed(JsonElement root)
    {
        string command      = root.TryGetProperty("command",      out var cm) ? cm.GetString() : "";
        string operatorName = root.TryGetProperty("operatorName", out var on) ? on.GetString() : "Opérateur";
        _log.Info($"[router] elevation:clientConfirmed command={command}");
        // command may be null when the property is JSON null, and it is passed on as is, unlike
        // operatorName, which gets no null fallback either.
        TrayServer?.PushElevationRequested(command, operatorName);
    }

    internal void SendChatToRelay(string text)
    {
        _send(SerializeJsonObject(new JsonObject { ["type"] = "chat", ["text"] = text }));
        _log.Info($"[chat] tray → relay: {text}");
    }

    // Décision de la fenêtre consent native — journalisée uniquement.
    internal void HandleTrayConsentDecision(string requestId, bool approved, string decidedBy)
    {
        // The decision is only logged. It does not change _viewApproved or _controlApproved.
        _log.Info($"[tray-ipc] consent decision requestId={requestId} approved={approved} by={decidedBy}");
    }
}
