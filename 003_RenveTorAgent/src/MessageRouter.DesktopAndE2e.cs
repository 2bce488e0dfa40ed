using System.Collections.Concurrent;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using RenveTor.Agent.Crypto;
using RenveTor.Agent.FileTransfer;
using RenveTor.Plugin.Abstractions;
using RenveTor.Shared;

namespace RenveTor.Agent;

/// <summary>
/// Oriente les messages contrôle reçus du relay.
/// </summary>
public sealed partial class MessageRouter : IDisposable
{
    /// <summary>
    /// Transmet au relay une demande d'élévation initiée côté client pour les chemins donnés.
    /// </summary>
    internal void SendClientElevationRequest(IReadOnlyList<string> paths, string reason)
    {
        // A null reason is replaced with the default French text before sending.
        var arr = new JsonArray();
        foreach (var p in paths) arr.Add(p);
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "elevation:clientRequest",
            ["paths"] = arr,
            ["reason"] = reason ?? "Demandé par l'utilisateur via le menu contextuel"
        }));
        _log.Info($"[elevation] client → relay: {paths.Count} path(s)");
    }

    /// <summary>
    /// Tray "Envoyer Fichiers" → envoi proactif vers l'opérateur via le canal binaire poolé.
    /// Décompose en chunks 256 KiB.
    /// </summary>
    internal void SendFileTransfer(string path)
    {
        // Without a pooled binary channel the file is not sent at all; only a warning is logged.
        if (_fileTransfer == null)
        {
            _log.Warn($"[file] transfert impossible (mode dégradé — pas de canal binaire poolé): {path}");
            return;
        }
        try
        {
            // BeginSend exceptions are logged and not rethrown, so the tray action never fails
            // loudly.
            var fileId = _fileTransfer.BeginSend(path);
            _log.Info($"[file] tray send démarré fileId={fileId} path={path}");
        }
        catch (Exception e)
        {
            _log.Warn($"[file] send failed: {e.Message}");
        }
    }

    /// <summary>
    /// Demande d'annulation d'un transfert proactif : envoie un <c>file:cancel</c> au relay.
    /// </summary>
    internal void CancelFileTransfer(string transferId)
    {
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "file:cancel",
            ["fileId"] = transferId
        }));
        _log.Info($"[file] cancel demandé fileId={transferId}");
    }

    /// <summary>
    /// État de connexion au relay pour l'activation du menu tray (toujours vrai).
    /// </summary>
    internal bool IsConnectedToRelay()
    {
        return true;
    }

    /// <summary>
    /// SAS distant (opérateur → agent) : délègue SendSAS au host privilégié via le pipe
    /// local HostPrivClient, puis renvoie le résultat à l'opérateur (sas:result).
    /// </summary>
    private async Task OnSasRequestAsync(JsonElement root)
    {
        _log.Info("[router] sas:request → host SendSAS");
        var sendSasResponse = await HostPrivClient.RequestSasAsync().ConfigureAwait(false);
        // The pipe failure and the host refusal are logged separately, but sas:result always goes
        // out, and ok is true only when both steps succeed.
        if (!sendSasResponse.PipeOk)
        {
            _log.Warn("[router] sas:request : pipe host indisponible — SendSAS non émis.");
        }
        else if (!sendSasResponse.CommandOk)
        {
            _log.Warn($"[router] sas:request : SendSAS refusé par le host ({sendSasResponse.Error ?? "unknown_error"}).");
        }
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "sas:result",
            ["ok"] = sendSasResponse.PipeOk && sendSasResponse.CommandOk,
            ["pipeOk"] = sendSasResponse.PipeOk,
            ["sent"] = sendSasResponse.CommandOk,
            ["ackReceived"] = sendSasResponse.AckReceived,
            ["error"] = sendSasResponse.Error
        }));
    }

    // ============================================
    //  Virtual Display STOP + CLIPBOARD + WEBRTC
    // ============================================

    /// <summary>
    /// Virtual Display Start — demande au host SYSTEM (pipe HostPrivClient) d'activer un écran
    /// virtuel à la résolution demandée (liste blanche), relance la capture sur cet écran et
    /// notifie l'opérateur (virtual_display:status).
    /// </summary>
    private async Task OnVirtualDisplayStartAsync(JsonElement root)
    {
        var resolution = GetJsonString(root, "resolution",
            VideoRegistrySettings.GetString("VddDefaultResolution", "RWS_VDD_DEFAULT_RESOLUTION", "1280x720"));
        if (!TryParseResolution(resolution, out var width, out var height))
        {
            _log.Warn($"[router] virtual_display:start : résolution refusée {resolution}");
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "virtual_display:status",
                ["active"] = false,
                ["error"] = "invalid_resolution"
            }));
            return;
        }
        _log.Info($"[router] virtual_display:start → host VDD enable {width}x{height}");

        var hostVdd = await HostPrivClient.RequestVddCommandAsync(
            "enable", _sessionCode, $"{width}x{height}", width, height,
            GetJsonInt(root, "displayCount", 1, 1, 4), timeoutMs: 45000).ConfigureAwait(false);
        if (!hostVdd.PipeOk || !hostVdd.CommandOk)
        {
            _log.Warn($"[router] virtual_display:start : host VDD enable échoué error={hostVdd.Error}");
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "virtual_display:status",
                ["active"] = false,
                ["error"] = hostVdd.Error ?? "vdd_enable_failed",
                ["manager"] = hostVdd.Result
            }));
            return;
        }

        // L'écran virtuel est capturé à l'index annoncé par le host (le suivant de l'écran 0 sinon).
        int monitorIndex = hostVdd.Result?["monitorIndex"] is JsonValue mi && mi.TryGetValue<int>(out var idx) ? idx : 1;
        bool restarted = false;
        if (_helper.IsReady)
        {
            try
            {
                await _helper.CallAsync("capture.stop", null).ConfigureAwait(false);
                await Task.Delay(500).ConfigureAwait(false);
                var res = await _helper.CallAsync("capture.start", new JsonObject
                {
                    ["fps"] = VideoRegistrySettings.GetBoundedInt("VddCaptureFps", "RWS_VDD_CAPTURE_FPS", 25, 1, 60),
                    ["maxWidth"] = width,
                    ["bitrate"] = VideoRegistrySettings.GetBoundedInt("VddCaptureBitrateKbps", "RWS_VDD_CAPTURE_BITRATE_KBPS", 4000, 250, 50000),
                    ["codec"] = "h264",
                    ["mode"] = VideoRegistrySettings.GetString("VddCaptureMode", "RWS_VDD_CAPTURE_MODE", "fmp4"),
                    ["monitorIndex"] = monitorIndex,
                    ["binaryVideo"] = true
                }).ConfigureAwait(false);
                restarted = res.TryGetProperty("started", out var rEl) && rEl.ValueKind == JsonValueKind.True;
            }
            catch (Exception e)
            {
                _log.Warn($"[router] virtual_display:start : capture sur l'écran virtuel échouée : {e.Message}");
            }
        }
        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "virtual_display:status",
            ["active"] = true,
            ["monitorIndex"] = monitorIndex,
            ["width"] = width,
            ["height"] = height,
            ["restored"] = restarted,
            ["manager"] = hostVdd.Result
        }));
    }

    /// <summary>
    /// Virtual Display Stop — demande au host SYSTEM (pipe HostPrivClient) de désactiver
    /// l'écran virtuel, puis relance la capture sur l'écran 0 et notifie l'opérateur.
    /// </summary>
    private async Task OnVirtualDisplayStopAsync(JsonElement root)
    {
        _log.Info("[router] virtual_display:stop → host VDD disable");

        // Disabling the virtual display may take up to 45 s before the host call gives up.
        HostPrivClient.VddCommandResponse hostVdd = await HostPrivClient.RequestVddCommandAsync(
            "disable", _sessionCode, null, timeoutMs: 45000).ConfigureAwait(false);

        // A failed disable is only logged, and capture is restarted anyway so that the operator
        // gets a picture back.
        if (!hostVdd.PipeOk || !hostVdd.CommandOk)
        {
            _log.Warn($"[router] virtual_display:stop : host VDD disable échoué error={hostVdd.Error}");
        }

        if (_helper.IsReady)
        {
            try
            {
                await _helper.CallAsync("capture.stop", null).ConfigureAwait(false);
                // There is a 500 ms pause between capture.stop and capture.start.
                await Task.Delay(500).ConfigureAwait(false);
                // Capture is restarted with fixed settings on monitor 0, whatever settings were
                // used before.
                JsonObject captureParams = new()
                {
                    ["fps"] = 25, ["maxWidth"] = 1920, ["bitrate"] = 4000,
                    ["codec"] = "h264", ["mode"] = "fmp4",
                    ["monitorIndex"] = 0, ["binaryVideo"] = true
                };
                var res = await _helper.CallAsync("capture.start", captureParams).ConfigureAwait(false);
                // If "started" is missing from the helper reply, restored is reported as false.
                var restarted = res.TryGetProperty("started", out var rEl) && rEl.GetBoolean();
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"] = "virtual_display:status",
                    ["active"] = false,
                    ["monitorIndex"] = 0,
                    ["restored"] = restarted,
                    ["manager"] = hostVdd.Result
                }));
            }
            catch (Exception e)
            {
                _log.Warn($"[router] virtual_display:stop échec restauration capture : {e.Message}");
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"] = "virtual_display:status",
                    ["active"] = false,
                    ["error"] = e.Message
                }));
            }
        }
        else
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "virtual_display:status",
                ["active"] = false
            }));
        }
    }

    /// <summary>
    /// Clipboard Sync : Operator → Machine C. Le helper écrit le texte dans le presse-papiers.
    /// </summary>
    private async Task OnClipboardSetAsync(JsonElement root)
    {
        if (!_helper.IsReady)
        {
            _log.Warn("[router] clipboard:set ignoré — Helper indisponible.");
            return;
        }
        string text;
        // If "text" is missing or is not a string, the clipboard is set to an empty string rather
        // than left unchanged.
        if (!root.TryGetProperty("text", out var tEl) || tEl.ValueKind != JsonValueKind.String) { text = ""; }
        else text = tEl.GetString() ?? "";

        try
        {
            await _helper.CallAsync("clipboard.set", new JsonObject
            {
                ["text"] = text
            }).ConfigureAwait(false);
            _log.Info($"[router] clipboard:set appliqué ({text.Length} car.)");
        }
        catch (Exception e)
        {
            _log.Warn($"[router] clipboard:set échoué : {e.Message}");
        }
    }

    /// <summary>
    /// Clipboard Pull : Machine C → Operator.
    /// </summary>
    private async Task OnClipboardRequestAsync(JsonElement root)
    {
        if (!_helper.IsReady)
        {
            _log.Warn("[router] clipboard:request ignoré — Helper indisponible.");
            return;
        }
        try
        {
            var result = await _helper.CallAsync("clipboard.get", null).ConfigureAwait(false);
            // A file list takes precedence over text. Only the first path is reported, with its
            // file name and size.
            if (result.TryGetProperty("files", out var filesEl) &&
                filesEl.ValueKind == JsonValueKind.Array &&
                filesEl.GetArrayLength() > 0)
            {
                var firstPath = filesEl[0].GetString() ?? "";
                long size = 0L;
                // The size stays 0 when the path is empty, the file does not exist, or reading its
                // length throws.
                try { if (firstPath.Length > 0 && File.Exists(firstPath)) size = new FileInfo(firstPath).Length; } catch { }
                _send(SerializeJsonObject(new JsonObject
                {
                    ["type"] = "clipboard:sync",
                    ["kind"] = "file",
                    ["name"] = Path.GetFileName(firstPath),
                    ["size"] = size
                }));
                _log.Info($"[router] clipboard:request → fichier {Path.GetFileName(firstPath)} ({size} octets)");
                return;
            }
            // If there is no text property, an empty string is sent, so the operator always gets a
            // clipboard:sync reply.
            string? text = result.TryGetProperty("text", out var txtEl) && txtEl.ValueKind == JsonValueKind.String
                ? txtEl.GetString()
                : null;
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "clipboard:sync",
                ["text"] = text ?? ""
            }));
            _log.Info($"[router] clipboard:request → texte ({text?.Length ?? 0} car.)");
        }
        catch (Exception e)
        {
            _log.Warn($"[router] clipboard:request échoué : {e.Message}");
        }
    }

    /// <summary>
    /// webrtc:request : crée un peer dans le bridge WebRTC et renvoie l'offre SDP à l'opérateur.
    /// </summary>
    private async Task OnWebRtcRequestAsync(JsonElement root)
    {
        // Only webrtc:request reports an unavailable bridge to the operator. The answer, ice and
        // close handlers return silently in that case.
        if (_webRtcBridge == null || !_webRtcBridge.IsConnected)
        {
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "webrtc:error",
                ["error"] = "bridge_unavailable"
            }));
            return;
        }
        string opId = root.TryGetProperty("operatorId", out var oEl) ? (oEl.GetString() ?? "") : "";
        try
        {
            var offerSdp = await _webRtcBridge.CreatePeerAsync(opId, _sessionCode).ConfigureAwait(false);
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "webrtc:offer",
                ["operatorId"] = opId,
                ["sdp"] = offerSdp
            }));
            _log.Info("[router] webrtc:offer envoyé pour operatorId=" + opId);

        }
        catch (Exception ex)
        {
            _log.Error("[router] webrtc:request échoué pour " + opId + ": " + ex.Message);
            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "webrtc:error",
                ["operatorId"] = opId,
                ["error"] = ex.Message
            }));
        }
    }

    /// <summary>
    /// webrtc:answer : applique la réponse SDP de l'opérateur, puis demande une keyframe initiale.
    /// </summary>
    private async Task OnWebRtcAnswerAsync(JsonElement root)
    {
        if (_webRtcBridge == null || !_webRtcBridge.IsConnected)
        {
            return;
        }
        string opId = root.TryGetProperty("operatorId", out var oEl) ? (oEl.GetString() ?? "") : "";
        string sdp = root.TryGetProperty("sdp", out var sEl) ? (sEl.GetString() ?? "") : "";
        try
        {
            await _webRtcBridge.SetAnswerAsync(opId, sdp).ConfigureAwait(false);
            _log.Info("[router] webrtc:answer appliqué pour operatorId=" + opId);
            // A keyframe is requested once the answer is applied, so that the new peer starts with
            // a decodable frame. If this request fails, it is only logged and does not undo the
            // answer.
            if (VideoClient.IsReady) { try { await VideoClient.CallAsync("video.keyframe", null).ConfigureAwait(false); _log.Info("[router] keyframe initiale demandée après webrtc:answer (" + opId + ")"); } catch (Exception ex2) { _log.Warn("[router] keyframe initiale après webrtc:answer échouée pour " + opId + ": " + ex2.Message); } }

        }
        catch (Exception ex)
        {
            _log.Warn("[router] webrtc:answer échoué pour " + opId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// webrtc:ice : transmet un candidat ICE de l'opérateur au bridge WebRTC.
    /// Les candidats marqués fromBridge sont ignorés.
    /// </summary>
    private async Task OnWebRtcICEAsync(JsonElement root)
    {
        if (_webRtcBridge == null || !_webRtcBridge.IsConnected)
        {
            return;
        }
        // Candidates flagged fromBridge are dropped so that the bridge is not handed back its own
        // candidates.
        if (root.TryGetProperty("fromBridge", out var fbEl) && fbEl.ValueKind == JsonValueKind.True)
        {
            return;
        }
        string opId = root.TryGetProperty("operatorId", out var oEl) ? (oEl.GetString() ?? "") : "";
        // When "candidate" is absent, a default JsonElement with ValueKind Undefined is passed to
        // the bridge.
        var candidate = root.TryGetProperty("candidate", out var cEl) ? cEl : default;
        try
        {
            await _webRtcBridge.AddICECandidateAsync(opId, candidate).ConfigureAwait(false);

        }
        catch (Exception ex)
        {
            _log.Warn("[router] webrtc:ice échoué pour " + opId + ": " + ex.Message);
        }
    }

    /// <summary>
    /// webrtc:close : détruit le peer de l'opérateur dans le bridge WebRTC.
    /// </summary>
    private Task OnWebRtcCloseAsync(JsonElement root)
    {
        if (_webRtcBridge == null || !_webRtcBridge.IsConnected)
        {
            return Task.CompletedTask;
        }
        string opId = root.TryGetProperty("operatorId", out var oEl) ? (oEl.GetString() ?? "") : "";
        _log.Info("[router] webrtc:close pour operatorId=" + opId);
        // ContinueWith observes a failure of DestroyPeerAsync and logs it. The returned task
        // therefore completes normally even when the destroy fails.
        return _webRtcBridge.DestroyPeerAsync(opId).ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                _log.Warn("[router] webrtc:close destroy échoué pour " + opId + ": " + t.Exception?.GetBaseException().Message);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Reçoit le résultat de la détection d'inspection TLS depuis le tunnel.
    /// Stocke le résultat et notifie l'opérateur via l'event dédié (émission subordonnée
    /// à <see cref="_sessionJoined"/> : pas d'offre avant session:ready).
    /// </summary>
    public void NotifyTlsInspection(TlsInspectionResult result)
    {
        // A result with Detected false returns here and never overwrites an earlier detected
        // result.
        if (!result.Detected) return;

        bool sessionActive;
        // The result is stored even before the session is joined, so that EmitPendingTlsInspection
        // can send it once session:ready arrives. Only the latest detected result is kept.
        lock (_tlsInspectionLock)
        {
            _pendingTlsInspection = result;
            sessionActive = _sessionJoined;
        }

        if (E2eEnabledSetting)
            _log.Warn("[tls] inspection TLS détectée — chiffrement E2E disponible (RWS_E2E_ENCRYPTION ON) : l'opérateur sera invité à l'activer.");
        else
            _log.Warn("[tls] inspection TLS détectée — chiffrement E2E indisponible (RWS_E2E_ENCRYPTION OFF) : activer pour protéger le flux.");

        // Émission hors du lock : _send n'est jamais appelé sous _tlsInspectionLock.
        if (sessionActive)
        {
            EmitPendingTlsInspection();
        }
    }

    /// <summary>
    /// Émet vers l'opérateur l'event e2e:inspection-detected avec le snapshot du résultat
    /// courant. Sans effet si rien n'est en attente ou si rien n'a été détecté.
    /// </summary>
    private void EmitPendingTlsInspection()
    {
        TlsInspectionResult? snap;
        lock (_tlsInspectionLock) { snap = _pendingTlsInspection; }

        // This check repeats the Detected test because the method can also be called from outside
        // NotifyTlsInspection.
        if (snap == null || !snap.Detected) return;

        _send(SerializeJsonObject(new JsonObject
        {
            ["type"] = "e2e:inspection-detected",
            ["fingerprint"] = snap.Fingerprint,
            ["issuer"] = snap.Issuer,
            ["subject"] = snap.Subject,
            ["reason"] = snap.Reason,
            ["e2eAvailable"] = E2eEnabledSetting
        }));

        _log.Info("[tls] e2e:inspection-detected émis vers l'opérateur.");
    }

    /// <summary>
    /// Handshake E2E : reçoit e2e:hello de l'opérateur, génère une paire ECDH,
    /// dérive la clé AES-256 via HKDF, émet e2e:key avec la clé publique et le sel.
    /// Sans effet si RWS_E2E_ENCRYPTION=0, suite incompatible, ou clé publique absente.
    /// </summary>
    private void OnE2eHello(JsonElement root)
    {
        if (!E2eEnabledSetting)
        {
            _log.Info("[e2e] e2e:hello reçu mais RWS_E2E_ENCRYPTION OFF — ignoré (flux clair).");
            return;
        }

        var suite = root.TryGetProperty("suite", out var suiteEl) ? suiteEl.GetString() : null;
        var peerPub = root.TryGetProperty("pub", out var pubEl) ? pubEl.GetString() : null;

        // A missing or blank key is checked before the suite, so a hello lacking both only logs
        // the missing key.
        if (string.IsNullOrWhiteSpace(peerPub))
        {
            _log.Warn("[e2e] e2e:hello sans clé publique — ignoré.");
            return;
        }

        // The comparison is exact and ordinal, so differences in case or spacing in the suite name
        // refuse the handshake.
        if (!string.Equals(suite, E2eCrypto.Suite, StringComparison.Ordinal))
        {
            _log.Warn($"[e2e] suite incompatible (op={suite}, agent={E2eCrypto.Suite}) — handshake refusé, flux clair.");
            return;
        }

        try
        {
            // Every e2e:hello creates a fresh key pair and salt. A repeated hello therefore
            // negotiates a new key rather than reusing the old one.
            var e2e = new E2eCrypto();
            var agentPub = e2e.BeginHandshake();
            var salt = e2e.GenerateSalt();

            // A failed derivation disposes only the new instance. Nothing is sent to the operator,
            // so the stream continues in its current mode.
            if (!e2e.CompleteHandshake(peerPub, salt))
            {
                e2e.Dispose();
                _log.Warn("[e2e] dérivation de clé échouée — flux clair conservé.");
                return;
            }

            // The new key is published atomically, and the key it replaces is disposed after the
            // swap. If the handshake fails or throws earlier, the previous _e2e stays in place.
            var old = Interlocked.Exchange(ref _e2e, e2e);
            old?.Dispose();

            _send(SerializeJsonObject(new JsonObject
            {
                ["type"] = "e2e:key",
                ["suite"] = E2eCrypto.Suite,
                ["pub"] = agentPub,
                ["salt"] = salt
            }));

            _log.Info("[e2e] handshake établi — frames vidéo chiffrées (AES-256-GCM).");
        }
        catch (Exception ex)
        {
            _log.Warn($"[e2e] e2e:hello erreur : {ex.Message} — flux clair conservé.");
        }
    }

    /// <summary>
    /// Sérialise un frame vidéo avec l'en-tête sub-protocole. Si E2E actif, chiffre le
    /// payload AES-256-GCM et positionne fEncrypted ; sinon envoie en clair.
    /// Layout frame : [magic 'V','B'][version 0x01][flags][ts_us×6 BE] + payload.
    /// </summary>
    private byte[] BuildVideoChunkFrame(string base64Data, long tsUs, bool keyframe)
        => BuildVideoChunkFrame(Convert.FromBase64String(base64Data), tsUs, keyframe);

    /// <summary>
    /// Overload Span : reçoit le payload comme tranche, sans copie intermédiaire.
    /// </summary>
    private byte[] BuildVideoChunkFrame(ReadOnlySpan<byte> payload, long tsUs, bool keyframe)
    {
        // _e2e is read once so that the IsEstablished check and the encryption use the same
        // instance, even if a new handshake swaps _e2e while this frame is being built.
        var e2e = _e2e; // lecture locale (volatile) — snapshot cohérent pour cette frame
        if (e2e != null && e2e.IsEstablished)
        {
            var encrypted = e2e.EncryptFrame(payload);
            if (encrypted != null)
            {
                // The header takes the first 10 bytes: 2 magic bytes, 1 version byte, 1 flags byte
                // and 6 timestamp bytes. The ciphertext starts at offset 10.
                var frame = new byte[10 + encrypted.Length];
                WriteVideoChunkHeader(frame, tsUs, keyframe, encrypted: true);
                encrypted.CopyTo(frame.AsSpan(10));
                return frame;
            }
            // Chiffrement échoué — fallback clair
        }

        // This plain path is used when there is no established session and also when EncryptFrame
        // returns null. The receiver tells the two cases apart only by the 0x02 flag.
        var plain = new byte[10 + payload.Length];
        WriteVideoChunkHeader(plain, tsUs, keyframe, encrypted: false);
        payload.CopyTo(plain.AsSpan(10));
        return plain;
    }

    /// <summary>
    /// Variante poolée : écrit l'en-tête et le payload (chiffré si E2E actif) dans un
    /// buffer loué à ArrayPool et retourne (buffer, longueur utile). L'appelant rend le
    /// buffer au pool après envoi.
    /// </summary>
    private (byte[] poolBuffer, int totalLength) BuildVideoChunkFramePooled(ReadOnlySpan<byte> payload, long tsUs, bool keyframe)
    {
        var e2e = _e2e;
        if (e2e != null && e2e.IsEstablished)
        {
            // Capacité max : 10 (header) + payload.Length + 28 (AEAD nonce+tag overhead)
            var capacityMax = 10 + payload.Length + E2eCrypto.FrameOverheadBytes;
            var buf = ArrayPool<byte>.Shared.Rent(capacityMax);
            // A negative length means encryption failed. The rented buffer is then returned to the
            // pool and the frame is rebuilt in plain form, with flag 0x02 cleared.
            var encLen = e2e.EncryptFrameInto(payload, buf.AsSpan(10));
            if (encLen >= 0)
            {
                WriteVideoChunkHeader(buf, tsUs, keyframe, encrypted: true);
                return (buf, 10 + encLen);
            }
            // Chiffrement échoué — fallback clair, buffer rendu au pool
            ArrayPool<byte>.Shared.Return(buf);
        }

        var frameLength = 10 + payload.Length;
        // This also rents an array of at least the requested length. With a 1000-byte payload,
        // totalLength is 1010, however large plainBuf turns out to be.
        var plainBuf = ArrayPool<byte>.Shared.Rent(frameLength);
        WriteVideoChunkHeader(plainBuf, tsUs, keyframe, encrypted: false);
        payload.CopyTo(plainBuf.AsSpan(10, payload.Length));
        return (plainBuf, frameLength);
    }

    private static void WriteVideoChunkHeader(Span<byte> frame, long tsUs, bool keyframe, bool encrypted)
    {
        frame[0] = 0x56; // 'V'
        frame[1] = 0x42; // 'B'
        frame[2] = 0x01;
        byte flags = 0;
        // Bit 0x01 marks a keyframe and bit 0x02 marks an encrypted payload. Both can be set on
        // the same frame.
        if (keyframe) flags |= VbFlagKeyframe;
        if (encrypted) flags |= VbFlagEncrypted;
        frame[3] = flags;
        // The timestamp is written as 48 bits, big-endian, in bytes 4 to 9. Bits above bit 47 are
        // dropped. For example, tsUs = 0x0123456789AB gives the bytes 01 23 45 67 89 AB, and tsUs
        // = 2^48 + 5 is encoded the same as 5.
        frame[4] = (byte)((tsUs >> 40) & 0xFF);
        frame[5] = (byte)((tsUs >> 32) & 0xFF);
        frame[6] = (byte)((tsUs >> 24) & 0xFF);
        frame[7] = (byte)((tsUs >> 16) & 0xFF);
        frame[8] = (byte)((tsUs >> 8) & 0xFF);
        frame[9] = (byte)(tsUs & 0xFF);
    }

    /// <summary>Setting config entier avec clamp dans la plage nominale, valeur par défaut sinon.</summary>
    private static int GetEnvInt(string name, int fallback, int min, int max)
    {
        // A missing or unparsable setting returns the fallback unclamped. Only parsed values are
        // forced into [min, max].
        if (!int.TryParse(WindowsRuntimeSettings.GetString("Agent", name, null), out var v)) return fallback;
        return Math.Clamp(v, min, max);
    }

    /// <summary>Interrupteur booléen des réglages (scope Video, où se range RWS_E2E_ENCRYPTION) ; défaut si absent ou illisible.</summary>
    private static bool EnvFlag(string name, bool defaultValue)
        => WindowsRuntimeSettings.GetBool("Video", name, defaultValue);

    /// <summary>Lit un entier (nombre ou chaîne) et le borne à [min, max] ; fallback si absent ou invalide.</summary>
    internal static int GetJsonInt(JsonElement el, string name, int fallback, int min, int max)
    {
        var v = fallback;
        if (el.TryGetProperty(name, out var prop))
        {
            // A number outside the Int32 range or an unparsable string leaves the fallback in
            // place. The result is then clamped. For example, "42" with bounds [0, 10] gives 10.
            if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var n)) { v = n; }
            else if (prop.ValueKind == JsonValueKind.String && int.TryParse(prop.GetString(), out var n2)) { v = n2; }
        }
        return Math.Max(min, Math.Min(max, v));
    }

    internal static string GetJsonString(JsonElement el, string name, string fallback)
    {
        if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String) { return fallback; }
        var s = prop.GetString();
        // A blank string counts as missing, and a returned value is trimmed.
        return string.IsNullOrWhiteSpace(s) ? fallback : s!.Trim();
    }

    /// <summary>
    /// Validation whitelist stricte de la résolution portée par le signaling virtual_display:start.
    /// </summary>
    internal static bool TryParseResolution(string value, out int width, out int height)
    {
        width = 0; height = 0;
        var trimmed = value.Trim().ToLowerInvariant();
        // Only these two sizes are accepted, after trimming and lower-casing. For example, "
        // 1280X720 " yields width 1280 and height 720, while "1920x1080" returns false with both
        // outputs set to 0.
        if (trimmed != "1280x720" && trimmed != "1280x800") { return false; }
        var parts = trimmed.Split('x');
        return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height);
    }
}
