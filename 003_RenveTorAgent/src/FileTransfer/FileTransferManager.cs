/*
 * Moves files both ways over an existing connection. JSON control messages negotiate each
 * transfer, and binary frames carry the file chunks. An incoming offer creates a ReceiveState for
 * its fileId, which writes contiguous chunks into a spool .part file, hashes them, acks from time
 * to time, and keeps a .meta sidecar so a later offer with the same fileId can resume; file:done
 * then verifies the file and moves it. An outgoing send creates a SendState, which hashes the
 * source, sends file:offer, waits for file:resume, then streams frames while keeping
 * unacknowledged bytes under a window. Both states sit in concurrent dictionaries keyed by fileId,
 * and cancel, peer error and Dispose tear them down.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Shared;

namespace RenveTor.Agent.FileTransfer;

/// <summary>
/// Transfert de fichiers : chunks binaires sur le canal existant, ack de
/// progression (fenêtre glissante), reprise après coupure, checksum de bout
/// en bout (SHA-256 — contrôle d'intégrité normal d'un transfert de fichier,
/// pas un secret), quota, et liste des réceptions pendantes.
///
/// Contrôle via JSON-RPC : file:offer / file:resume / file:ack / file:done /
/// file:cancel / file:error / file:request. Données via cadres FB binaires.
///
/// Reprise : le receveur persiste un sidecar .meta (nom, taille, hash attendu,
/// offset contigu, destination) à chaque ack ; au prochain offer du même
/// fileId, il répond par file:resume avec l'offset reçu contigu, l'expéditeur
/// reprend depuis cet offset.
/// </summary>
public sealed class FileTransferManager : IDisposable
{
    /// <summary>
    /// Receives the UTF-8 bytes of every control message built by SendObj.
    /// </summary>
    private readonly Action<byte[]> _sendJson;
    /// <summary>
    /// Gets a buffer rented from ArrayPool.Shared, the number of bytes used in it, and a flag that
    /// EmitFrame always passes as false; EmitFrame never returns the rented array itself.
    /// </summary>
    private readonly Action<byte[], int, bool> _sendBinaryPooled;

    /// <summary>
    /// Only stops Dispose from running its cleanup twice.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Holds the .part data files and .meta sidecars, named after the fileId.
    /// </summary>
    private readonly string _spoolDir;
    /// <summary>
    /// Default place where finished uploads land when the offer names no existing folder.
    /// </summary>
    private readonly string _downloadDir;
    /// <summary>
    /// One quota for both directions: it is checked against incoming offer sizes and against
    /// outgoing source file lengths.
    /// </summary>
    private readonly long _maxBytes;
    private readonly Logger _log = Logger.Instance;

    /// <summary>
    /// At most one ReceiveState per fileId; ordinal keys keep IDs that differ only in case apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, ReceiveState> _receives =
        new(StringComparer.Ordinal);
    /// <summary>
    /// At most one SendState per fileId; starting a new send with the same id cancels and replaces
    /// the previous one.
    /// </summary>
    private readonly ConcurrentDictionary<string, SendState> _sends =
        new(StringComparer.Ordinal);

    // Cadre binaire fichier :
    //   [0..1]  'F','B' magic   [2] version=1  [3] flags (bit0=last)
    //   [4..5]  uint16 BE fileIdByteLen        [6..13] uint64 BE offset (octets)
    //   [14..17] uint32 BE payloadLen          puis fileId UTF-8 puis payload
    private const byte Magic0 = (byte)'F';
    /// <summary>
    /// IsFileFrame checks only these two bytes and the minimum length, not the version or flags.
    /// </summary>
    private const byte Magic1 = (byte)'B';
    private const byte FbVersion = 1;
    private const byte FbFlagLast = 0x01;
    /// <summary>
    /// 2 magic + 1 version + 1 flags + 2 id length + 8 offset + 4 payload length = 18 bytes before
    /// the fileId.
    /// </summary>
    private const int FbHeaderFixed = 18;

    /// <summary>
    /// 262,144 bytes; also the rehash buffer size on resume. With the 4 MiB window below, a sender
    /// using this size emits 16 chunks before it has to wait for an ack.
    /// </summary>
    private const int DefaultChunkSize = 256 * 1024;
    // Octets émis non acquittés au maximum.
    private const long SendWindowBytes = 4L * 1024 * 1024;
    // Pas d'ack côté receveur (octets ou délai).
    private const long AckEveryBytes = 1024L * 1024;
    /// <summary>
    /// Checked only when a chunk arrives, so after a pause the next chunk triggers an ack at once;
    /// with 256 KiB chunks, every fourth chunk crosses 1 MiB.
    /// </summary>
    private const long AckEveryMs = 500L;

    public FileTransferManager(
        Action<byte[]> sendJson,
        Action<byte[], int, bool> sendBinaryPooled)
    {
        _sendJson = sendJson;
        _sendBinaryPooled = sendBinaryPooled;

        // Shared application data folder of the machine; spool and default downloads both live
        // under it.
        var pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        _spoolDir = Path.Combine(pd, "RenveTor", "filetransfer");
        // Download folder from the Agent settings, falling back to a downloads folder beside the
        // spool.
        _downloadDir = WindowsRuntimeSettings.GetString("Agent", "RWS_FILE_DOWNLOAD_DIR", "FileDownloadDir")
            ?? Path.Combine(pd, "RenveTor", "downloads");
        // 100 MiB (104,857,600 bytes) is passed as the default quota, with 1 and long.MaxValue as
        // the bounds.
        _maxBytes = WindowsRuntimeSettings.GetLong(
            "Agent",
            "RWS_FILE_MAX_BYTES",
            100L * 1024 * 1024, 1, long.MaxValue, "FileMaxBytes");

        // Failures are swallowed here; a missing folder then shows up later as an empty
        // ListPending or as an io_error reply to an offer.
        try { Directory.CreateDirectory(_spoolDir); } catch { /* best-effort */ }
        try { Directory.CreateDirectory(_downloadDir); } catch { /* best-effort */ }
    }

    // ============================================================
    // Réceptions pendantes
    // ============================================================

    public readonly record struct PendingTransfer(
        string FileId, string Name, long Size, long AckedOffset, string Direction);

    /// <summary>
    /// Lazily lists spool sidecars whose .part still exists and whose ackedOffset has not reached
    /// the size, so they can resume. Direction is always "recv" because only the receive side
    /// writes sidecars. Unreadable or malformed sidecars are skipped.
    /// </summary>
    public IEnumerable<PendingTransfer> ListPending()
    {
        string[] metas;
        // An unreadable or missing spool folder gives an empty sequence instead of an exception.
        try { metas = Directory.GetFiles(_spoolDir, "*.meta"); }
        catch { yield break; }

        foreach (var meta in metas)
        {
            // The result is built inside the try and yielded after it, because C# forbids yield
            // return inside a try block that has a catch clause.
            PendingTransfer? pending = null;
            try
            {
                var part = Path.ChangeExtension(meta, ".part");
                if (!File.Exists(part)) continue;

                var json = File.ReadAllText(meta);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Sidecars without a string fileId fall back to the file name, e.g. abc.meta gives
                // abc.
                var fileId = root.TryGetProperty("fileId", out var f) &&
                    f.ValueKind == JsonValueKind.String
                    ? f.GetString() : Path.GetFileNameWithoutExtension(meta);
                if (string.IsNullOrEmpty(fileId)) continue;
                var name = root.TryGetProperty("name", out var n) &&
                    n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                var size = root.TryGetProperty("size", out var s) &&
                    s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0L;
                var ack = root.TryGetProperty("ackedOffset", out var a) &&
                    a.ValueKind == JsonValueKind.Number ? a.GetInt64() : 0L;
                // A size of 0 counts as unknown, so such entries are always listed; size 1000 with
                // ackedOffset 1000 is complete and skipped.
                if (size > 0 && ack >= size) continue;

                pending = new PendingTransfer(fileId, name, size, ack, "recv");
            }
            catch { pending = null; }

            if (pending is { } pd) yield return pd;
        }
    }

    // ============================================================
    // Cadre binaire fichier
    // ============================================================

    public static bool IsFileFrame(ReadOnlySpan<byte> frame) =>
        frame.Length >= FbHeaderFixed
        && frame[0] == Magic0
        && frame[1] == Magic1;

    /// <summary>
    /// Returns where the payload starts, e.g. 18 + 32 = 50 for a 32-character fileId. The caller
    /// must size dest for header, id and payload.
    /// </summary>
    private static int WriteFileChunkHeader(
        Span<byte> dest,
        ReadOnlySpan<byte> fileIdUtf8,
        ulong offset,
        uint payloadLen,
        bool last)
    {
        dest[0] = Magic0;
        dest[1] = Magic1;
        dest[2] = FbVersion;
        dest[3] = last ? FbFlagLast : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(dest.Slice(4, 2), (ushort)fileIdUtf8.Length);
        BinaryPrimitives.WriteUInt64BigEndian(dest.Slice(6, 8), offset);
        BinaryPrimitives.WriteUInt32BigEndian(dest.Slice(14, 4), payloadLen);
        fileIdUtf8.CopyTo(dest.Slice(FbHeaderFixed));
        return FbHeaderFixed + fileIdUtf8.Length;
    }

    // ============================================================
    // Dispatch des messages de contrôle JSON-RPC
    // ============================================================

    public Task HandleControlAsync(string type, JsonElement root)
    {
        // Only offer and done return their own tasks, and both finish synchronously. Handler
        // exceptions, including GetInt64 on a non-integer number, are logged here and never reach
        // the caller.
        try
        {
            switch (type)
            {
                case "file:offer":
                    return OnOfferAsync(root);
                case "file:resume":
                    OnResume(root);
                    break;
                case "file:ack":
                    OnAck(root);
                    break;
                case "file:done":
                    return OnDoneAsync(root);
                case "file:cancel":
                    OnCancel(root);
                    break;
                case "file:error":
                    OnPeerError(root);
                    break;
                case "file:request":
                    OnRequest(root);
                    break;
                default:
                    // Unknown types are logged and otherwise ignored.
                    _log.Info("[file] message de contrôle inattendu : " + type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error("[file] HandleControlAsync(" + type + ") erreur : " + ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>Cadre binaire entrant (chunks reçus du viewer).</summary>
    public void HandleBinaryFrame(byte[] frame)
    {
        // Frames without the magic bytes are ignored silently, so the caller can pass every binary
        // frame here.
        if (!IsFileFrame(frame)) return;
        try
        {
            var span = frame.AsSpan();
            var fileIdLen = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4, 2));
            var offset = BinaryPrimitives.ReadUInt64BigEndian(span.Slice(6, 8));
            var payloadLen = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(14, 4));
            var last = (span[3] & FbFlagLast) != 0;

            // payloadLen is widened to long so the sum cannot overflow. E.g. id length 32 and
            // payload 262,144 need at least 262,194 bytes; trailing extra bytes are tolerated.
            var dataOff = FbHeaderFixed + fileIdLen;
            if (dataOff + (long)payloadLen > frame.Length)
            {
                _log.Warn("[file] cadre FB tronqué — ignoré.");
                return;
            }

            var fileId = Encoding.UTF8.GetString(span.Slice(FbHeaderFixed, fileIdLen));
            // Chunks for a fileId with no offer yet, or one already cleaned up, are dropped
            // without reply.
            if (!_receives.TryGetValue(fileId, out var rs)) return; // pas de segment réception actif

            // The int cast cannot overflow because the length check above bounds payloadLen by the
            // frame length.
            rs.WriteChunk(offset, span.Slice(dataOff, (int)payloadLen), last);
        }
        catch (Exception ex)
        {
            _log.Error("[file] HandleBinaryFrame erreur : " + ex.Message);
        }
    }

    /// <summary>
    /// Checks run in this order: required fields, fileId shape, quota, extension. Each failure
    /// answers file:error and creates no state. A missing size reads as 0 and passes the quota
    /// check.
    /// </summary>
    private Task OnOfferAsync(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        var name = Str(root, "name");
        var size = Num(root, "size");
        var sha = Str(root, "sha256");
        if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(name))
        {
            SendError(fileId ?? "", "bad_offer", "fileId/name manquant.");
            return Task.CompletedTask;
        }
        if (!IsSpoolFileId(fileId))
        {
            SendError(fileId, "bad_offer", "fileId invalide.");
            return Task.CompletedTask;
        }
        if (size > _maxBytes)
        {
            SendError(fileId, "too_large", $"Taille {size} > quota {_maxBytes}.");
            return Task.CompletedTask;
        }
        if (!IsExtensionAllowed(name))
        {
            SendError(fileId, "extension_blocked", "Extension non autorisée.");
            return Task.CompletedTask;
        }

        // A missing or non-existent destDir falls back to the download folder.
        var destDir = ResolveDestDir(Str(root, "destDir"));

        try
        {
            // A repeated offer for the same fileId reuses the existing state, which OpenForOffer
            // closes and reopens.
            var rs = _receives.GetOrAdd(fileId, id => new ReceiveState(id, this));
            var resumeOffset = rs.OpenForOffer(name, size, sha, _spoolDir, destDir);
            // The reply tells the sender where to start: 0 for a fresh file, the acked offset for
            // a resume.
            SendResume(fileId, resumeOffset);
            _log.Info($"[file] offer reçu name={name} size={size} dest={destDir} → resume ackedOffset={resumeOffset}");
        }
        catch (Exception ex)
        {
            _log.Error("[file] OnOffer erreur : " + ex.Message);
            SendError(fileId, "io_error", ex.Message);
            // A failed open removes the state and deletes both spool files, so the next offer
            // starts from 0.
            CleanupReceive(fileId, deletePartial: true);
        }
        return Task.CompletedTask;
    }

    /// <summary>Vrai si les fichiers .part/.meta de <paramref name="fileId"/> restent directement dans le dossier spool.</summary>
    private bool IsSpoolFileId(string fileId)
    {
        // Builds spool\<fileId>.part, normalizes it, and requires its parent to be exactly the
        // spool folder. "abc" passes; "..\x" or "a\b" gives another parent and is rejected. The
        // comparison ignores case, and any path exception counts as invalid.
        try
        {
            var spool = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_spoolDir));
            var part = Path.GetFullPath(Path.Combine(spool, fileId + ".part"));
            return string.Equals(Path.GetDirectoryName(part), spool, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Dossier de destination d'un upload : celui demandé s'il existe, sinon le dossier de téléchargements par défaut.</summary>
    private string ResolveDestDir(string? destDir)
    {
        // The requested folder is never created; only an existing one is used.
        if (string.IsNullOrWhiteSpace(destDir)) return _downloadDir;
        try
        {
            var full = Path.GetFullPath(destDir);
            return Directory.Exists(full) ? full : _downloadDir;
        }
        catch { return _downloadDir; }
    }

    /// <summary>
    /// A done for an unknown fileId is ignored. Finalize has already moved or deleted the spool
    /// files, so cleanup keeps whatever is left.
    /// </summary>
    private Task OnDoneAsync(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        var sha = Str(root, "sha256");
        if (string.IsNullOrEmpty(fileId)) return Task.CompletedTask;
        if (_receives.TryGetValue(fileId, out var rs))
        {
            try
            {
                // The expected hash comes from the done message, or from the offer when done has
                // none.
                var ok = rs.Finalize(sha, out var computed);
                SendComplete(fileId, ok, computed);
                _log.Info($"[file] done fileId={fileId} ok={ok}");
            }
            catch (Exception ex)
            {
                _log.Error("[file] OnDone erreur : " + ex.Message);
                SendComplete(fileId, false, null);
            }
            finally
            {
                CleanupReceive(fileId, deletePartial: false);
            }
        }
        return Task.CompletedTask;
    }

    // ============================================================
    // Envoi côté Agent (host → viewer)
    // ============================================================
    //
    // Même mécanique que la réception : hashage SHA-256 en tâche de fond,
    // reprise sur file:resume, émission bornée par la fenêtre d'ack.
    // Un seul envoi actif par fileId.

    /// <summary>Déclenche l'envoi de <paramref name="sourcePath"/> vers le viewer.
    /// Le hash est calculé en tâche de fond, puis file:offer est émis.</summary>
    public string BeginSend(string sourcePath, string? mime = null, int chunkSize = DefaultChunkSize)
        => BeginSendWithId(Guid.NewGuid().ToString("N"), sourcePath, mime, chunkSize);

    /// <summary>Variante à <paramref name="fileId"/> prédéfini — utilisée par
    /// file:request (le viewer choisit l'identifiant).</summary>
    public string BeginSendWithId(string fileId, string sourcePath, string? mime = null, int chunkSize = DefaultChunkSize)
    {
        // Validation throws to the caller before any state changes, so a bad path leaves an
        // earlier send of the same id running.
        var fi = new FileInfo(sourcePath);
        if (!fi.Exists)
            throw new FileNotFoundException("Fichier source introuvable.", sourcePath);
        if (fi.Length > _maxBytes)
            throw new InvalidOperationException($"Fichier > quota ({_maxBytes}).");

        CleanupSend(fileId); // nettoyage défensif du même fileId.
        // Chunk size is clamped to 16 KiB through 1 MiB, e.g. 4,096 becomes 16,384 and 2,000,000
        // becomes 1,048,576.
        var ss = new SendState(fileId, sourcePath, fi.Length, Math.Clamp(chunkSize, 16 * 1024, 1024 * 1024), this);
        // Registered before RunAsync starts, so OnResume and OnAck can find the state as soon as
        // the offer goes out.
        _sends[fileId] = ss;
        // Not awaited: hashing and sending continue in the background, RunAsync reports its own
        // errors, and the fileId is returned at once.
        ss.RunAsync(fi.Name, mime);
        return fileId;
    }

    /// <summary>file:request du viewer : le viewer choisit le fileId et le
    /// chemin source ; l'agent lance l'envoi standard (BeginSendWithId).</summary>
    private void OnRequest(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        var path = Str(root, "path");
        if (string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(path))
        {
            SendError(fileId ?? "", "bad_request", "fileId/path manquant.");
            return;
        }
        // A missing chunkSize reads as 0 and becomes the 256 KiB default. Values above 1 MiB are
        // cut to 1 MiB, and small values are later raised to 16 KiB by BeginSendWithId.
        var chunk = (int)Math.Clamp(Num(root, "chunkSize"), 0, 1024L * 1024);
        if (chunk <= 0) chunk = DefaultChunkSize;
        try
        {
            string full;
            try { full = Path.GetFullPath(path); }
            catch (Exception ex) { SendError(fileId, "bad_path", "Chemin invalide : " + ex.Message); return; }

            // Gives a directory its own error code rather than letting FileInfo report it as not
            // found.
            if (Directory.Exists(full))
            {
                SendError(fileId, "is_directory", "Le chemin désigne un répertoire.");
                return;
            }
            var fi = new FileInfo(full);
            if (!fi.Exists)
            {
                SendError(fileId, "not_found", "Fichier introuvable.");
                return;
            }
            // Checked here so the peer gets too_large; the same check in BeginSendWithId would
            // throw and surface as io_error.
            if (fi.Length > _maxBytes)
            {
                SendError(fileId, "too_large", $"Taille {fi.Length} > quota {_maxBytes}.");
                return;
            }
            BeginSendWithId(fileId, full, MimeFromExtension(full), chunk);
            _log.Info($"[file] request reçu fileId={fileId} path={full} size={fi.Length} → émission.");
        }
        catch (Exception ex)
        {
            _log.Error("[file] OnRequest erreur : " + ex.Message);
            SendError(fileId, "io_error", ex.Message);
        }
    }

    /// <summary>MIME best-effort depuis l'extension.</summary>
    private static string? MimeFromExtension(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".txt" or ".log" or ".csv" => "text/plain",
        ".json" => "application/json",
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".zip" => "application/zip",
        ".exe" or ".dll" => "application/octet-stream",
        _ => null,
    };

    /// <summary>
    /// file:resume for a fileId with no active send is ignored.
    /// </summary>
    private void OnResume(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        var ack = Num(root, "ackedOffset");
        if (!string.IsNullOrEmpty(fileId) && _sends.TryGetValue(fileId, out var ss))
            ss.OnResume(ack);
    }

    /// <summary>
    /// Acks for unknown fileIds are ignored; the send loop only moves its offset forward.
    /// </summary>
    private void OnAck(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        var ack = Num(root, "ackedOffset");
        if (!string.IsNullOrEmpty(fileId) && _sends.TryGetValue(fileId, out var ss))
            ss.OnAck(ack);
    }

    /// <summary>
    /// The fileId may name either direction, so both are cleared; a cancelled receive also loses
    /// its spool files.
    /// </summary>
    private void OnCancel(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        if (string.IsNullOrEmpty(fileId)) return;
        _log.Info("[file] cancel reçu fileId=" + fileId + " reason=" + Str(root, "reason"));
        CleanupReceive(fileId, deletePartial: true);
        CleanupSend(fileId);
    }

    /// <summary>
    /// Unlike cancel, a peer error keeps .part and .meta so a later offer of the same fileId can
    /// resume.
    /// </summary>
    private void OnPeerError(JsonElement root)
    {
        var fileId = Str(root, "fileId");
        _log.Warn($"[file] erreur pair fileId={fileId} code={Str(root, "code")} msg={Str(root, "message")}");
        if (string.IsNullOrEmpty(fileId)) return;
        CleanupReceive(fileId, deletePartial: false);
        CleanupSend(fileId);
    }

    /// <summary>
    /// Removed from the map before disposal, so frames arriving meanwhile no longer find the state.
    /// </summary>
    private void CleanupReceive(string fileId, bool deletePartial)
    {
        if (_receives.TryRemove(fileId, out var rs))
            rs.Dispose(deletePartial);
    }

    private void CleanupSend(string fileId)
    {
        if (_sends.TryRemove(fileId, out var ss))
            ss.Cancel();
    }

    private void SendResume(string fileId, long ackedOffset)
        => SendObj(new JsonObject
        {
            ["type"] = "file:resume",
            ["fileId"] = fileId,
            ["ackedOffset"] = ackedOffset,
        });

    internal void SendAck(string fileId, long ackedOffset)
        => SendObj(new JsonObject
        {
            ["type"] = "file:ack",
            ["fileId"] = fileId,
            ["ackedOffset"] = ackedOffset,
        });

    internal void SendOffer(string fileId, string name, long size, string? mime, string sha256, int chunkSize)
        => SendObj(new JsonObject
        {
            ["type"] = "file:offer",
            ["fileId"] = fileId,
            ["name"] = name,
            ["size"] = size,
            ["mime"] = mime,
            ["sha256"] = sha256,
            ["chunkSize"] = chunkSize,
        });

    internal void SendDone(string fileId, string sha256)
        => SendObj(new JsonObject
        {
            ["type"] = "file:done",
            ["fileId"] = fileId,
            ["sha256"] = sha256,
        });

    /// <summary>
    /// sha256 is serialized as JSON null when Finalize could not compute a hash.
    /// </summary>
    private void SendComplete(string fileId, bool ok, string? sha256)
        => SendObj(new JsonObject
        {
            ["type"] = "file:complete",
            ["fileId"] = fileId,
            ["ok"] = ok,
            ["sha256"] = sha256,
        });

    internal void SendError(string fileId, string code, string message)
        => SendObj(new JsonObject
        {
            ["type"] = "file:error",
            ["fileId"] = fileId,
            ["code"] = code,
            ["message"] = message,
        });

    /// <summary>
    /// Every control message goes through this one serializer and the JSON delegate.
    /// </summary>
    private void SendObj(JsonObject obj)
        => _sendJson(JsonSerializer.SerializeToUtf8Bytes(obj, AgentJsonContext.Default.JsonObject));

    /// <summary>
    /// Path.GetFileName drops any folders, e.g. "a/b/c.txt" gives "c.txt". Invalid characters
    /// become '_', ".." becomes "_", and the result is cut to 200 characters. A blank result
    /// becomes "file".
    /// </summary>
    internal static string SanitizeName(string name)
    {
        var baseName = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "file";
        foreach (var c in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(c, '_');
        baseName = baseName.Replace("..", "_");
        return baseName.Length > 200 ? baseName[..200] : baseName;
    }

    private static bool IsExtensionAllowed(string name)
    {
        // The list is reread on each offer. Entries are comma-separated and trimmed, the leading
        // dot is optional, and case is ignored. "pdf, .TXT" allows report.txt; once a list is set,
        // a name with no extension matches nothing.
        var ext = Path.GetExtension(name).ToLowerInvariant();
        var v = WindowsRuntimeSettings.GetString(
            "Agent", "RWS_FILE_EXT_ALLOWLIST", "FileExtAllowlist");
        // With no list configured, every extension is accepted.
        if (string.IsNullOrWhiteSpace(v)) return true; // hook inerte
        return Array.Exists(v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            e => string.Equals(e.StartsWith('.') ? e : "." + e, ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Non-string or missing properties give null.
    /// </summary>
    private static string? Str(JsonElement root, string prop)
        => root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Missing or non-number properties give 0; a fractional number makes GetInt64 throw.
    /// </summary>
    private static long Num(JsonElement root, string prop)
        => root.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetInt64() : 0L;

    /// <summary>
    /// A non-numeric setting gives the fallback; otherwise the value is clamped, e.g. 0 with min 1
    /// becomes 1.
    /// </summary>
    private static long GetEnvLong(string name, long fallback, long min, long max)
    {
        if (!long.TryParse(WindowsRuntimeSettings.GetString("Agent", name), out var raw))
            return fallback;
        return Math.Clamp(raw, min, max);
    }

    /// <summary>
    /// Receives are closed without deleting their spool files, so they stay listed by ListPending
    /// and can resume later; sends are cancelled.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var kv in _receives)
            kv.Value.Dispose(deletePartial: false);
        _receives.Clear();
        foreach (var kv in _sends)
            kv.Value.Cancel();
        _sends.Clear();
    }

    // ============================================================
    // Segment réception
    // ============================================================

    private sealed class ReceiveState : IDisposable
    {
        /// <summary>
        /// All mutable fields are guarded by _lock, because frames, offers, done and cleanup can
        /// arrive on different threads.
        /// </summary>
        private readonly string _fileId;
        private readonly FileTransferManager _owner;
        private FileStream? _stream;
        private IncrementalHash? _hash;
        /// <summary>
        /// Number of bytes written with no gap from the start; also the only offset WriteChunk
        /// accepts next.
        /// </summary>
        private long _contiguous;
        private long _expectedSize;
        private string? _expectedSha;
        private long _lastAckBytes;
        private long _lastAckTicks;
        /// <summary>
        /// Set by Finalize so late chunks are dropped.
        /// </summary>
        private bool _finalized;
        private readonly object _lock = new();
        private readonly Logger _log = Logger.Instance;
        /// <summary>
        /// These stay empty until OpenForOffer runs, which keeps TryDelete from touching anything
        /// for a state that never opened.
        /// </summary>
        private string _partPath = "";
        private string _metaPath = "";
        private string _finalName = "";
        private string _downloadDir = "";

        public ReceiveState(string fileId, FileTransferManager owner)
        {
            _fileId = fileId;
            _owner = owner;
        }

        /// <summary>
        /// Returns the offset the sender should resume from, after checking the sidecar and .part
        /// left by an earlier attempt.
        /// </summary>
        public long OpenForOffer(string name, long size, string? sha256, string spoolDir, string downloadDir)
        {
            lock (_lock)
            {
                // Nouvel offer d'un fileId encore en réception : le flux précédent est fermé avant de rouvrir le .part.
                _stream?.Dispose();
                // The previous hash is dropped too; a new one is built from the file contents
                // below.
                _hash?.Dispose();
                _finalName = SanitizeName(name);
                _expectedSize = size;
                _expectedSha = sha256;
                _partPath = Path.Combine(spoolDir, _fileId + ".part");
                _metaPath = Path.Combine(spoolDir, _fileId + ".meta");
                _downloadDir = downloadDir;

                var resumeOffset = 0L;
                if (File.Exists(_partPath) && File.Exists(_metaPath))
                {
                    try
                    {
                        var metaJson = File.ReadAllText(_metaPath);
                        using var doc = JsonDocument.Parse(metaJson);
                        var root = doc.RootElement;
                        // A non-numeric ackedOffset or size throws, and the catch deletes both
                        // files so the transfer restarts at 0.
                        var ack = root.TryGetProperty("ackedOffset", out var ao) ? ao.GetInt64() : 0L;
                        var savedSize = root.TryGetProperty("size", out var sz) ? sz.GetInt64() : -1L;
                        // Resume needs the same announced size and a .part at least as long as the
                        // ack, e.g. size 10,000,000, .part 3,145,728 and ack 3,145,728 resume at
                        // 3,145,728. A changed size deletes the .part and restarts at 0.
                        var fileLen = new FileInfo(_partPath).Length;
                        // Reprise : taille attendue identique et .part au moins aussi long que l'offset acquitté.
                        if (savedSize == size && fileLen >= ack && ack <= size)
                        {
                            resumeOffset = ack;
                            // A destination saved in the sidecar wins over the one in the new
                            // offer, as long as that folder still exists.
                            if (root.TryGetProperty("destDir", out var dd) && dd.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(dd.GetString()) && Directory.Exists(dd.GetString()!))
                                _downloadDir = dd.GetString()!;  // la reprise respecte la destination initiale
                        }
                        else
                        {
                            TryDelete(_partPath);
                        }
                    }
                    catch
                    {
                        TryDelete(_partPath);
                        TryDelete(_metaPath);
                    }
                }

                // OpenOrCreate keeps bytes already received; FileShare.Read still lets other
                // readers open the file.
                _stream = new FileStream(_partPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                // Never shrinks the file; bytes past resumeOffset are simply overwritten by later
                // chunks.
                _stream.SetLength(Math.Max(_stream.Length, resumeOffset));
                _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

                // Recalcul du hash du préfixe déjà reçu (reprise) — un seul
                // passage, pas de persistance du IncrementalHash.
                if (resumeOffset > 0)
                {
                    // The whole acked prefix is reread into the new hash, e.g. a 50 MiB prefix
                    // takes 200 reads of 256 KiB.
                    _stream.Position = 0;
                    var buf = ArrayPool<byte>.Shared.Rent(DefaultChunkSize);
                    try
                    {
                        var left = resumeOffset;
                        while (left > 0)
                        {
                            var read = _stream.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            if (read <= 0) break;
                            _hash.AppendData(buf, 0, read);
                            left -= read;
                        }
                    }
                    finally { ArrayPool<byte>.Shared.Return(buf); }
                }

                // The ack counters restart at the resume point, and the sidecar is rewritten at
                // once so it matches this offer's name, size, hash and destination.
                _contiguous = resumeOffset;
                _stream.Position = resumeOffset;
                _lastAckBytes = resumeOffset;
                _lastAckTicks = Environment.TickCount64;
                PersistMeta();
                return _contiguous;
            }
        }

        /// <summary>
        /// Only in-order chunks are written, so the hash always covers exactly the bytes from 0 to
        /// _contiguous.
        /// </summary>
        public void WriteChunk(ulong offset, ReadOnlySpan<byte> payload, bool last)
        {
            lock (_lock)
            {
                if (_stream is null || _hash is null || _finalized) return;
                // E.g. with _contiguous at 524,288, a repeat at 262,144 or a jump to 786,432 is
                // dropped; the sender fills the gap after a later resume.
                if ((long)offset != _contiguous)
                {
                    // Chunk doublon ou hors-ordre : ignoré, on n'accepte pas de trou.
                    return;
                }
                // Only applies when the size is known: size 1,000, contiguous 900 and payload 200
                // give 1,100, so the chunk is rejected.
                if (_contiguous + payload.Length > _expectedSize && _expectedSize > 0)
                {
                    _owner.SendError(_fileId, "overflow", "Payload dépasse la taille annoncée.");
                    return; // le chunk en excès est rejeté ; l'ensemble terminera sur un mauvais hash/taille → complete.ok=false.
                }

                // The position is set explicitly because the stream may have been moved since the
                // last write.
                _stream.Position = _contiguous;
                _stream.Write(payload);
                _hash.AppendData(payload);
                _contiguous += payload.Length;
                // The last chunk always forces an ack so the sender sees the full offset at once.
                MaybeAck(force: last);
            }
        }

        /// <summary>Ack (force si dernier chunk du fichier ou franchissement
        /// du pas) + sidecar persistant. Sous le verrou de l'état.</summary>
        private void MaybeAck(bool force)
        {
            // Flushing before writing the sidecar means the bytes counted in ackedOffset have
            // already been handed to the file.
            var now = Environment.TickCount64;
            if (force || (_contiguous - _lastAckBytes) >= AckEveryBytes || (now - _lastAckTicks) >= AckEveryMs)
            {
                _stream?.Flush();
                PersistMeta();
                _lastAckBytes = _contiguous;
                _lastAckTicks = now;
                _owner.SendAck(_fileId, _contiguous);
            }
        }

        /// <summary>Finalise : ferme le stream, calcule le hash du fichier
        /// reçu, vérifie contre le hash attendu (celui du done, sinon celui de
        /// l'offer) et la taille, déplace vers le dossier de destination.
        /// Renvoie (ok, sha calculé).</summary>
        public bool Finalize(string? expectedSha, out string? computed)
        {
            // Returns false with a null hash when no stream is open, e.g. after a cancel.
            lock (_lock)
            {
                computed = null;
                if (_stream is null || _hash is null) return false;
                _stream.Flush();
                // The hash covers the rehashed prefix plus every accepted chunk, in lowercase hex,
                // the same format the sender uses.
                computed = Convert.ToHexString(_hash.GetHashAndReset()).ToLowerInvariant();
                _finalized = true;

                // With no expected hash from done or offer, only the size check applies; a size of
                // 0 or less skips that check too.
                var exp = expectedSha ?? _expectedSha;
                var matches = exp is null || string.Equals(exp.ToLowerInvariant(), computed, StringComparison.Ordinal);
                matches = matches && (_expectedSize <= 0 || _contiguous == _expectedSize);
                _stream.Dispose();
                _stream = null;

                if (matches)
                {
                    var destPath = UniqueDestPath();
                    try
                    {
                        // overwrite: false means a file that appears after UniqueDestPath picked
                        // the name makes the move fail; the .part is then kept and false is
                        // returned.
                        File.Move(_partPath, destPath, overwrite: false);
                        TryDelete(_metaPath);
                        _log.Info("[file] reçu → " + destPath);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _log.Error("[file] move final échoué : " + ex.Message);
                        return false;
                    }
                }

                // A hash or size mismatch deletes both spool files, so the next offer starts from
                // 0.
                TryDelete(_partPath);
                TryDelete(_metaPath);
                return false;
            }
        }

        /// <summary>
        /// Picks the first free name: report.pdf, then "report (1).pdf" up to "report (9999).pdf",
        /// then a GUID suffix.
        /// </summary>
        private string UniqueDestPath()
        {
            var candidate = Path.Combine(_downloadDir, _finalName);
            if (!File.Exists(candidate)) return candidate;
            var stem = Path.GetFileNameWithoutExtension(_finalName);
            var ext = Path.GetExtension(_finalName);
            for (var i = 1; i < 10_000; i++)
            {
                var alt = Path.Combine(_downloadDir, $"{stem} ({i}){ext}");
                if (!File.Exists(alt)) return alt;
            }
            return Path.Combine(_downloadDir, $"{stem}-{Guid.NewGuid():N}{ext}");
        }

        /// <summary>
        /// Holds everything a later OpenForOffer or ListPending reads. A null expected hash is
        /// written as JSON null.
        /// </summary>
        private void PersistMeta()
        {
            try
            {
                var json = new JsonObject
                {
                    ["fileId"] = _fileId,
                    ["name"] = _finalName,
                    ["size"] = _expectedSize,
                    ["sha256"] = _expectedSha,
                    ["ackedOffset"] = _contiguous,
                    ["destDir"] = _downloadDir,
                }.ToJsonString();
                File.WriteAllText(_metaPath, json);
            }
            catch { /* best-effort : la reprise perd juste la précision d'ack. */ }
        }

        /// <summary>
        /// The parameterless form keeps the spool files.
        /// </summary>
        public void Dispose() => Dispose(deletePartial: false);

        /// <summary>
        /// deletePartial is true for cancel and a failed offer; false keeps .part and .meta for a
        /// later resume.
        /// </summary>
        public void Dispose(bool deletePartial)
        {
            lock (_lock)
            {
                // Flush errors are ignored so the stream and hash still get released.
                try { _stream?.Flush(); } catch { /* fin de vie */ }
                _stream?.Dispose();
                _stream = null;
                _hash?.Dispose();
                _hash = null;
                if (deletePartial)
                {
                    TryDelete(_partPath);
                    TryDelete(_metaPath);
                }
                // Sinon (échec pair) : on garde .part+.meta pour reprise.
            }
        }

        /// <summary>
        /// Skips empty paths, so disposing a state that never opened deletes nothing.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch { /* best-effort */ }
        }
    }

    // ============================================================
    // Segment émission
    // ============================================================

    private sealed class SendState
    {
        /// <summary>
        /// Per-send state: hash, offer, wait for resume, then stream frames within the ack window.
        /// </summary>
        private readonly string _fileId;
        private readonly string _sourcePath;
        private readonly long _size;
        private readonly int _chunkSize;
        private readonly FileTransferManager _owner;
        private readonly byte[] _fileIdUtf8;
        /// <summary>
        /// Highest offset the receiver has confirmed. It is written by the control-message thread
        /// and read by the RunAsync loop.
        /// </summary>
        private long _ackedOffset;
        private readonly Logger _log = Logger.Instance;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Released on every ack or resume to wake a loop waiting on the window; one release per
        /// message.
        /// </summary>
        private readonly SemaphoreSlim _ackSignal = new(0);
        /// <summary>
        /// Completed by the first file:resume. Continuations run asynchronously so the send loop
        /// never runs inline on the thread that handles the control message.
        /// </summary>
        private readonly TaskCompletionSource<long> _resumeTcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public SendState(string fileId, string sourcePath, long size, int chunkSize, FileTransferManager owner)
        {
            _fileId = fileId;
            _sourcePath = sourcePath;
            _size = size;
            _chunkSize = chunkSize;
            _owner = owner;
            _fileIdUtf8 = Encoding.UTF8.GetBytes(fileId);
        }

        /// <summary>
        /// Only the first call completes the wait; later ones still reset the offset, which can
        /// lower it, and wake the loop.
        /// </summary>
        public void OnResume(long ackedOffset)
        {
            // Negative offsets are clamped to 0.
            _ackedOffset = Math.Max(0L, ackedOffset);
            _resumeTcs.TrySetResult(_ackedOffset);
            _ackSignal.Release();
        }

        public void OnAck(long ackedOffset)
        {
            // Acks only move the offset forward; an older or repeated ack just wakes the loop.
            if (ackedOffset > _ackedOffset) _ackedOffset = ackedOffset;
            _ackSignal.Release();
        }

        /// <summary>
        /// Cancelling the token aborts hashing, the resume wait, the window wait and reads, and
        /// RunAsync then ends quietly.
        /// </summary>
        public void Cancel()
        {
            try { _cts.Cancel(); } catch { /* fin de vie */ }
            _resumeTcs.TrySetCanceled();
        }

        /// <summary>
        /// Order: full-file hash, offer with that hash, wait for resume, stream from the resume
        /// offset, then done. Cancellation ends it without a message; other errors send io_error.
        /// </summary>
        public async Task RunAsync(string name, string? mime)
        {
            try
            {
                // The whole file is hashed before the offer, so the receiver knows the expected
                // hash before any data arrives.
                var sha = await ComputeShaAsync(_cts.Token).ConfigureAwait(false);
                _owner.SendOffer(_fileId, name, _size, mime, sha, _chunkSize);

                long resume;
                // Ties cancellation to the resume wait, so a cancel before any resume ends the
                // wait.
                using (_cts.Token.Register(() => _resumeTcs.TrySetCanceled()))
                {
                    resume = await _resumeTcs.Task.ConfigureAwait(false);
                }

                // E.g. an empty file or one already fully acked: done is sent with no frames.
                if (resume >= _size)
                {
                    _owner.SendDone(_fileId, sha);
                    return;
                }

                await using var fs = new FileStream(_sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, _chunkSize, true);
                // Both the file position and the frame offset start at the receiver's confirmed
                // offset.
                fs.Position = resume;
                long offset = resume;
                var buf = ArrayPool<byte>.Shared.Rent(_chunkSize);
                try
                {
                    while (offset < _size && !_cts.IsCancellationRequested)
                    {
                        // Waits while unacked bytes reach 4 MiB, e.g. acked 0 and offset 4,194,304
                        // block until an ack raises _ackedOffset.
                        while (offset - _ackedOffset >= SendWindowBytes && !_cts.IsCancellationRequested)
                            await _ackSignal.WaitAsync(_cts.Token).ConfigureAwait(false);

                        // A read may return fewer bytes than the chunk size, so offsets follow the
                        // bytes actually read.
                        var read = await fs.ReadAsync(buf.AsMemory(0, _chunkSize), _cts.Token).ConfigureAwait(false);
                        if (read <= 0) break;
                        // E.g. size 600,000 with 262,144-byte chunks sends frames at 0, 262,144
                        // and 524,288, and the third (75,712 bytes) is flagged last.
                        var last = (offset + read) >= _size;
                        EmitFrame(buf.AsSpan(0, read), (ulong)offset, last);
                        offset += read;
                    }
                }
                finally { ArrayPool<byte>.Shared.Return(buf); }

                // No done after a cancel.
                if (!_cts.IsCancellationRequested)
                    _owner.SendDone(_fileId, sha);
            }
            catch (OperationCanceledException) { /* peer cancel ou fermeture */ }
            catch (Exception ex)
            {
                // The error also goes to the peer, whose handling of file:error keeps its spool
                // files for a resume.
                _log.Error("[file] send fileId=" + _fileId + " erreur : " + ex.Message);
                _owner.SendError(_fileId, "io_error", ex.Message);
            }
            finally
            {
                // Seulement cet envoi : un nouvel envoi du même fileId a pu le remplacer.
                _owner._sends.TryRemove(new KeyValuePair<string, SendState>(_fileId, this));
                _ackSignal.Dispose();
            }
        }

        /// <summary>
        /// Header and payload go into one rented buffer. Rent may hand back a larger array, so
        /// total is passed as the real length.
        /// </summary>
        private void EmitFrame(ReadOnlySpan<byte> payload, ulong offset, bool last)
        {
            var total = FbHeaderFixed + _fileIdUtf8.Length + payload.Length;
            var rented = ArrayPool<byte>.Shared.Rent(total);
            var hdr = WriteFileChunkHeader(rented, _fileIdUtf8, offset, (uint)payload.Length, last);
            payload.CopyTo(rented.AsSpan(hdr));
            _owner._sendBinaryPooled(rented, total, false);
        }

        /// <summary>
        /// Reads the whole source with the chunk size as buffer and returns lowercase hex, the same
        /// format Finalize produces on the receiving side.
        /// </summary>
        private async Task<string> ComputeShaAsync(CancellationToken ct)
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var fs = new FileStream(_sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, _chunkSize, true);
            var buf = ArrayPool<byte>.Shared.Rent(_chunkSize);
            try
            {
                int read;
                while ((read = await fs.ReadAsync(buf.AsMemory(0, _chunkSize), ct).ConfigureAwait(false)) > 0)
                    hash.AppendData(buf, 0, read);
            }
            finally { ArrayPool<byte>.Shared.Return(buf); }
            return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
    }
}
