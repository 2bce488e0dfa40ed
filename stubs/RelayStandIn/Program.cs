// STAND-IN for the relay server (a server that commands other machines): not a rebuild of it.
// One agent at a time on ws(s)://<urls>/ws: checks the Bearer token, answers session:join for its
// session code, optionally runs the MUX handshake, prints what the agent sends, and sends each
// JSON line typed on standard input (once it has acked mux.ready, all it sends goes as MUX frames
// to the agent's peer index: JSON on CONTROL, FB frames on FILE, RD frames on RDP). Lines starting
// with ':' are commands:
//   :fb <fileId> <path>   send the file as FB frames, from the last file:resume offset of that id
//   :seal <password>      print the password sealed for the last agent:credential_key received
//   :rd <tunnelId> <text> send the text (C escapes such as \r\n allowed) as one RD frame of that RDP tunnel
// Files the agent sends (FB frames after its file:offer) are resumed, acked and written to --out.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenveTor.Agent;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var token = app.Configuration["token"] ?? "";
var code = (app.Configuration["code"] ?? "").ToUpperInvariant();
var mux = string.Equals(app.Configuration["mux"], "true", StringComparison.OrdinalIgnoreCase);
var outDir = app.Configuration["out"] ?? Path.Combine(Path.GetTempPath(), "relay-standin");
Directory.CreateDirectory(outDir);

WebSocket? agent = null;
var sendLock = new SemaphoreSlim(1, 1);
var resumeOffsets = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();
var downloads = new Dictionary<string, string?>();
var lastFrames = new HashSet<string>();
(string Kid, byte[] Spki)? credentialKey = null;
const ushort agentPeerIndex = 1;
const int muxMaxPayload = 1 << 20;
var muxAcked = false;

async Task Send(byte[] data, WebSocketMessageType type)
{
    var ws = agent;
    if (ws is not { State: WebSocketState.Open }) { Console.WriteLine("!! no agent connected"); return; }
    if (muxAcked)
    {
        // After mux.ready:ack the agent reads only MUX frames, addressed to its peer index.
        var channel = type == WebSocketMessageType.Text ? MuxChannelId.Control
            : MuxProtocol.LegacyBinaryChannel(data) ?? throw new InvalidOperationException("no MUX channel for this frame");
        data = MuxProtocol.Encode(new MuxFrame(new MuxHeader(0, channel, MuxFlags.None, 0, agentPeerIndex,
            MuxProtocol.LegacyBinaryStreamId(channel, data), MuxProtocol.PluginNone, MuxRoutingScope.UnicastPeer, 0), data), muxMaxPayload);
        type = WebSocketMessageType.Binary;
    }
    await sendLock.WaitAsync();
    try { await ws.SendAsync(data, type, true, CancellationToken.None); }
    finally { sendLock.Release(); }
}

Task SendJson(object obj) => Send(JsonSerializer.SerializeToUtf8Bytes(obj), WebSocketMessageType.Text);

// On Ctrl+C the agent's socket goes at once rather than holding the shutdown.
app.Lifetime.ApplicationStopping.Register(() => agent?.Abort());
app.UseWebSockets();
app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        Console.WriteLine("!! refused: bad or missing Bearer token");
        context.Response.StatusCode = 401;
        return;
    }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    agent = ws;
    muxAcked = false;
    Console.WriteLine("== agent connected");
    var buffer = new byte[1 << 20];
    var message = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var data = message.ToArray();
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Text) await OnText(Encoding.UTF8.GetString(data));
            else await OnBinary(data);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    Console.WriteLine("== agent disconnected");
});

// TURN REST credentials for this host: username "<expiry>:<sessionCode>", credential
// base64(HMAC-SHA1(token, username)), valid for ttl seconds.
app.MapGet("/turn/credential", (HttpContext context) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token) return Results.StatusCode(401);
    const int ttl = 600;
    var username = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ttl}:{context.Request.Query["sessionCode"]}";
    var credential = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(username)));
    var host = context.Request.Host.Host;
    Console.WriteLine($"== /turn/credential for {username}");
    return Results.Json(new
    {
        iceServers = new object[]
        {
            new { urls = $"stun:{host}:3478" },
            new { urls = new[] { $"turn:{host}:3478?transport=udp", $"turn:{host}:3478?transport=tcp" }, username, credential },
        },
        ttl,
    });
});

async Task OnText(string text)
{
    Console.WriteLine("<< " + text);
    using var doc = JsonDocument.Parse(text);
    var root = doc.RootElement;
    var type = root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
    switch (type)
    {
        case "session:join":
            var asked = root.GetProperty("sessionCode").GetString();
            if (asked == code)
            {
                await SendJson(new { type = "session:joined", sessionCode = code });
                if (mux) await SendJson(new { type = "mux.handshake", version = MuxProtocol.Version, agentPeerIndex, maxPayloadBytes = muxMaxPayload });
            }
            else await SendJson(new { type = "session:error", error = "unknown_session", sessionCode = asked });
            break;
        case "mux.ready":
            await SendJson(new { type = "mux.ready:ack" });
            muxAcked = true;
            Console.WriteLine("== MUX ready: sending MUX frames from now on");
            break;
        case "file:offer":
            // A download from the agent: take it from the start.
            await SendJson(new { type = "file:resume", fileId = root.GetProperty("fileId").GetString(), ackedOffset = 0 });
            File.Delete(Path.Combine(outDir, root.GetProperty("fileId").GetString() + ".bin"));
            break;
        case "file:resume":
            resumeOffsets[root.GetProperty("fileId").GetString()!] = root.GetProperty("ackedOffset").GetInt64();
            break;
        case "agent:credential_key":
            credentialKey = (root.GetProperty("kid").GetString()!, Convert.FromBase64String(root.GetProperty("spki").GetString()!));
            break;
        case "file:done":
            // The agent's text goes ahead of its binary frames: check once the last frame is in too.
            downloads[root.GetProperty("fileId").GetString()!] = root.GetProperty("sha256").GetString();
            CheckDownload(root.GetProperty("fileId").GetString()!);
            break;
    }
}

async Task OnBinary(byte[] data)
{
    if (data.Length >= MuxProtocol.HeaderSize && data[0] == 'R' && data[1] == 'W' && data[2] == 'S' && data[3] == 0)
    {
        var channel = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8, 2));
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10, 2));
        Console.WriteLine($"<< [bin] MUX channel={channel} flags=0x{flags:X} payload={data.Length - MuxProtocol.HeaderSize}");
        // Channel 0 (CONTROL) carries the agent's JSON once MUX is ready.
        if (channel == 0) await OnText(Encoding.UTF8.GetString(data, MuxProtocol.HeaderSize, data.Length - MuxProtocol.HeaderSize));
        return;
    }
    if (data.Length >= 10 && data[0] == 'V' && data[1] == 'B')
    {
        long ts = 0;
        for (var i = 4; i < 10; i++) ts = (ts << 8) | data[i];
        Console.WriteLine($"<< [bin] VB keyframe={(data[3] & 1) != 0} encrypted={(data[3] & 2) != 0} ts={ts} payload={data.Length - 10} first={(data.Length > 10 ? data[10] : 0)}");
        return;
    }
    if (data.Length >= 18 && data[0] == 'F' && data[1] == 'B')
    {
        var idLen = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(4, 2));
        var offset = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(6, 8));
        var len = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(14, 4));
        var fileId = Encoding.UTF8.GetString(data, 18, idLen);
        Console.WriteLine($"<< [bin] FB fileId={fileId} offset={offset} len={len} last={(data[3] & 1) != 0}");
        await using (var fs = new FileStream(Path.Combine(outDir, fileId + ".bin"), FileMode.OpenOrCreate))
        {
            fs.Position = offset;
            fs.Write(data, 18 + idLen, len);
        }
        await SendJson(new { type = "file:ack", fileId, ackedOffset = offset + len });
        if ((data[3] & 1) != 0) { lastFrames.Add(fileId); CheckDownload(fileId); }
        return;
    }
    if (data.Length >= 18 && data[0] == 'R' && data[1] == 'D')
    {
        Console.WriteLine($"<< [bin] RD tunnel={new Guid(data.AsSpan(2, 16))} len={data.Length - 18} text={JsonSerializer.Serialize(Encoding.UTF8.GetString(data, 18, data.Length - 18))}");
        return;
    }
    Console.WriteLine($"<< [bin] {data.Length} bytes, magic={Convert.ToHexString(data.AsSpan(0, Math.Min(2, data.Length)))}");
}

void CheckDownload(string fileId)
{
    if (!lastFrames.Contains(fileId) || !downloads.TryGetValue(fileId, out var expected)) return;
    lastFrames.Remove(fileId);
    downloads.Remove(fileId);
    var path = Path.Combine(outDir, fileId + ".bin");
    var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)));
    Console.WriteLine($"== received {path} sha256={sha} {(sha == expected ? "matches" : "DIFFERS")}");
}

async Task SendFileFrames(string fileId, string path)
{
    var bytes = await File.ReadAllBytesAsync(path);
    var id = Encoding.UTF8.GetBytes(fileId);
    long offset = resumeOffsets.GetValueOrDefault(fileId);
    const int chunk = 256 * 1024;
    do
    {
        var len = (int)Math.Min(chunk, bytes.Length - offset);
        var frame = new byte[18 + id.Length + len];
        frame[0] = (byte)'F'; frame[1] = (byte)'B'; frame[2] = 1;
        frame[3] = (byte)(offset + len >= bytes.Length ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4, 2), (ushort)id.Length);
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(6, 8), (ulong)offset);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(14, 4), (uint)len);
        id.CopyTo(frame, 18);
        Array.Copy(bytes, offset, frame, 18 + id.Length, len);
        await Send(frame, WebSocketMessageType.Binary);
        offset += len;
    } while (offset < bytes.Length);
    Console.WriteLine($">> [bin] {fileId}: {bytes.Length} bytes sent as FB frames, sha256={Convert.ToHexStringLower(SHA256.HashData(bytes))}");
}

// The envelope CredentialKeyring.DecryptPassword reads: an AES-256-GCM key wrapped with RSA-OAEP-SHA256,
// ciphertext followed by its 16-byte tag.
string Seal(string password)
{
    if (credentialKey is not { } key) return "!! no agent:credential_key received yet";
    using var rsa = RSA.Create();
    rsa.ImportSubjectPublicKeyInfo(key.Spki, out _);
    var aesKey = RandomNumberGenerator.GetBytes(32);
    var iv = RandomNumberGenerator.GetBytes(12);
    var plain = Encoding.UTF8.GetBytes(password);
    var sealedBytes = new byte[plain.Length + 16];
    using (var gcm = new AesGcm(aesKey, 16)) gcm.Encrypt(iv, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length));
    return JsonSerializer.Serialize(new
    {
        alg = "RSA-OAEP-256+A256GCM", kid = key.Kid,
        encryptedKey = Convert.ToBase64String(rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256)),
        iv = Convert.ToBase64String(iv), ciphertext = Convert.ToBase64String(sealedBytes),
    });
}

_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        line = line.Trim();
        if (line.Length == 0) continue;
        try
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts[0] == ":fb" && parts.Length == 3) await SendFileFrames(parts[1], parts[2]);
            else if (parts[0] == ":seal" && parts.Length > 1) Console.WriteLine(Seal(line[6..]));
            else if (parts[0] == ":rd" && parts.Length == 3)
            {
                var text = Encoding.UTF8.GetBytes(System.Text.RegularExpressions.Regex.Unescape(parts[2]));
                await Send([(byte)'R', (byte)'D', .. Guid.Parse(parts[1]).ToByteArray(), .. text], WebSocketMessageType.Binary);
                Console.WriteLine($">> [bin] RD tunnel={parts[1]} len={text.Length}");
            }
            else if (line.StartsWith(':')) Console.WriteLine("!! unknown command: " + line);
            else
            {
                using var _ = JsonDocument.Parse(line);
                await Send(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text);
                Console.WriteLine(">> " + line);
            }
        }
        catch (Exception ex) { Console.WriteLine("!! " + ex.Message); }
    }
});

app.Run();
