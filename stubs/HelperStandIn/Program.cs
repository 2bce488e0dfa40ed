// STAND-IN for the desktop helper (the Windows program that captures the desktop, injects input and
// shows the local consent prompt, privacy screen and input block): not a rebuild of it.
// Speaks the agent's helper protocol, one JSON object a line on stdin/stdout:
//   {id, method, params} → {id, result} or {id, error}; {method:"input", params} gets no answer;
//   sends {event:"ready"} at start, {event, data} events, and video chunks {chunk: base64, ts, keyframe}
//   ({event:"video.chunk", data:{data, ts, keyframe}} when the start has no binaryVideo).
// Keeps the clipboard text, privacy / input-block / resolution state; prints each call and each input
// event on stderr (the agent's log). Video: generated frames whose bytes carry a frame counter, a
// keyframe first and after each video.keyframe, until stopped.
// HELPER_STANDIN_CONSENT = approved | denied | timeout answers consent.request (default denied).
// `--session N` is how the agent starts it in a session (RestartInSession).
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.Json.Nodes;

var session = args.Length >= 2 && args[0] == "--session" ? args[1] : null;
var consent = Environment.GetEnvironmentVariable("HELPER_STANDIN_CONSENT") ?? "denied";
var outLock = new object();
var clock = Stopwatch.StartNew();
var clipboard = "";
bool privacy = false, inputBlock = false;
int width = 1920, height = 1080, forceKeyframe = 0;
CancellationTokenSource? video = null;

void Write(JsonObject obj)
{
    var line = obj.ToJsonString();
    lock (outLock) { Console.Out.WriteLine(line); Console.Out.Flush(); }
}

void Log(string text) => Console.Error.WriteLine($"[helper-standin session={session ?? "-"}] {text}");

JsonObject Ok() => new() { ["ok"] = true };

void StopVideo()
{
    if (Interlocked.Exchange(ref video, null) is not { } cts) return;
    cts.Cancel();
    Write(new JsonObject { ["event"] = "video.end" });
}

void StartVideo(JsonNode? prms)
{
    StopVideo();
    var fps = Math.Clamp(prms?["fps"]?.GetValue<int>() ?? 5, 1, 30);
    var binary = prms?["binaryVideo"]?.GetValue<bool>() == true;
    var cts = new CancellationTokenSource();
    video = cts;
    forceKeyframe = 1;
    Write(new JsonObject
    {
        ["event"] = "video.start",
        ["data"] = new JsonObject { ["codec"] = "counter", ["width"] = width, ["height"] = height, ["fps"] = fps, ["monitorIndex"] = prms?["monitorIndex"]?.GetValue<int>() ?? 0 },
    });
    _ = Task.Run(async () =>
    {
        long n = 0, ts = 0;
        while (!cts.IsCancellationRequested)
        {
            n++;
            var keyframe = Interlocked.Exchange(ref forceKeyframe, 0) == 1;
            // Byte 0: counter modulo 256, then the whole counter big-endian.
            var payload = new byte[9];
            payload[0] = (byte)n;
            BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(1), n);
            ts = Math.Max(ts + 1, clock.ElapsedTicks * 1_000_000 / Stopwatch.Frequency);
            var data = Convert.ToBase64String(payload);
            Write(binary
                ? new JsonObject { ["chunk"] = data, ["ts"] = ts, ["keyframe"] = keyframe }
                : new JsonObject { ["event"] = "video.chunk", ["data"] = new JsonObject { ["data"] = data, ["ts"] = ts, ["keyframe"] = keyframe } });
            try { await Task.Delay(1000 / fps, cts.Token); } catch (OperationCanceledException) { }
        }
    });
}

JsonObject Handle(string method, JsonNode? p)
{
    switch (method)
    {
        case "capability.probe":
            return new JsonObject
            {
                ["mediaFoundation"] = new JsonObject { ["h264"] = true, ["h265"] = false, ["av1"] = false },
                ["videoMixedMode"] = false, ["videoGlyphCache"] = false, ["secureDesktop"] = false, ["session"] = session,
            };
        case "consent.request":
            Log($"consent prompt {p?.ToJsonString()} → {consent}");
            return new JsonObject { ["decision"] = consent };
        case "privacy.start": privacy = true; return Ok();
        case "privacy.stop": privacy = false; return Ok();
        case "privacy.status": return new JsonObject { ["active"] = privacy };
        case "inputBlock.start": inputBlock = true; return Ok();
        case "inputBlock.stop": inputBlock = false; return Ok();
        case "inputBlock.status": return new JsonObject { ["active"] = inputBlock };
        case "display.set_resolution":
            width = p!["w"]!.GetValue<int>();
            height = p["h"]!.GetValue<int>();
            return new JsonObject { ["ok"] = true, ["w"] = width, ["h"] = height };
        case "display.restore": (width, height) = (1920, 1080); return Ok();
        case "capture.start": StartVideo(p); return new JsonObject { ["started"] = true };
        case "capture.stop": StopVideo(); return new JsonObject { ["stopped"] = true };
        case "capture.reloadSettings": return new JsonObject { ["reloaded"] = true };
        case "clipboard.get": return new JsonObject { ["text"] = clipboard };
        case "clipboard.set": clipboard = p?["text"]?.GetValue<string>() ?? ""; return Ok();
        case "video.keyframe": forceKeyframe = 1; return Ok();
        case "video.control":
            switch (p?["action"]?.GetValue<string>())
            {
                case "start": StartVideo(p?["params"]); break;
                case "stop": StopVideo(); break;
                case "keyframe": forceKeyframe = 1; break;
            }
            return Ok();
        default: throw new InvalidOperationException("unknown_method: " + method);
    }
}

Log($"started pid={Environment.ProcessId} consent={consent}");
Write(new JsonObject { ["event"] = "ready" });
string? line;
while ((line = Console.In.ReadLine()) != null)
{
    JsonObject msg;
    try { msg = JsonNode.Parse(line)!.AsObject(); }
    catch (Exception) { Log("not a JSON object: " + line); continue; }
    var method = msg["method"]?.GetValue<string>();
    var id = msg["id"]?.GetValue<string>();
    if (method == "input") { Log("input " + msg["params"]?.ToJsonString()); continue; }
    if (id is null || method is null) continue;
    try
    {
        var result = Handle(method, msg["params"]);
        Log($"{method} {msg["params"]?.ToJsonString()} → {result.ToJsonString()}");
        Write(new JsonObject { ["id"] = id, ["result"] = result });
    }
    catch (Exception ex) { Write(new JsonObject { ["id"] = id, ["error"] = ex.Message }); }
}
video?.Cancel();
