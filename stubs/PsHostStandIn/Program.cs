// STAND-IN for the PowerShell host (the agent's SYSTEM companion that hosts PowerShell sessions):
// not a rebuild of it. It runs the commands it is sent with this machine's shell (/bin/sh).
// It listens on a loopback TCP port, announces {"port":N,"path":"<this program>"} on standard
// output, then answers one JSON object a line on each connection ({id, method, params} →
// {id, result} or {id, error}):
//   powershell_session_open  {label?}                          → {psSessionId, label, context}
//   powershell_session_exec  {psSessionId, command, timeoutMs?, suppressHistory?}
//                                                               → {psSessionId, exitCode, output, errors}
//   powershell_session_close {psSessionId}                     → {psSessionId, closed}
//   ps.session.list                                            → {sessions:[{sessionId, label, frames}]}
//   ps.session.replay        {sessionId, sinceSeq?}            → {sessionId, frames:[{seq, kind, text, ts}]}
// Each session keeps a numbered history of its commands (kind input) and what they wrote (output,
// error); replay returns the frames after sinceSeq, none for an unknown session.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

var sessions = new ConcurrentDictionary<string, Session>();
var sessionCount = 0;
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
Console.WriteLine(new JsonObject { ["port"] = ((IPEndPoint)listener.LocalEndpoint).Port, ["path"] = Environment.ProcessPath }.ToJsonString());
Console.Out.Flush();
// Ends with the agent: its standard input closes when the agent goes.
_ = Task.Run(() => { Console.In.ReadToEnd(); Environment.Exit(0); });
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var connection = client;
    var stream = connection.GetStream();
    using var reader = new StreamReader(stream);
    var writer = new StreamWriter(stream) { AutoFlush = true };
    var writeLock = new SemaphoreSlim(1, 1);
    string? line;
    while ((line = await reader.ReadLineAsync()) != null)
    {
        if (JsonNode.Parse(line) is not JsonObject request) continue;
        // A long command must not hold back the other requests (replay, list) of the connection.
        _ = Task.Run(async () =>
        {
            var reply = new JsonObject { ["id"] = request["id"]?.DeepClone() };
            try { reply["result"] = await Handle((string?)request["method"] ?? "", request["params"] as JsonObject ?? new JsonObject()); }
            catch (Exception ex) { reply["error"] = ex.Message; }
            await writeLock.WaitAsync();
            try { await writer.WriteLineAsync(reply.ToJsonString()); }
            finally { writeLock.Release(); }
        });
    }
}

string SessionId(JsonObject p) => (string?)p["psSessionId"] ?? (string?)p["sessionId"] ?? "";

Session Known(JsonObject p)
    => sessions.TryGetValue(SessionId(p), out var s) ? s : throw new InvalidOperationException("unknown session: " + SessionId(p));

async Task<JsonNode> Handle(string method, JsonObject p)
{
    switch (method)
    {
        case "powershell_session_open":
            var id = "ps-" + Interlocked.Increment(ref sessionCount);
            var opened = sessions[id] = new Session((string?)p["label"] ?? id);
            Console.Error.WriteLine($"session {id} opened ({opened.Label})");
            return new JsonObject { ["psSessionId"] = id, ["label"] = opened.Label, ["context"] = "system" };
        case "powershell_session_exec":
            var session = Known(p);
            var command = (string?)p["command"] ?? throw new ArgumentException("command missing");
            var keep = (bool?)p["suppressHistory"] != true;
            if (keep) session.Add("input", command);
            Console.Error.WriteLine($"session {SessionId(p)} $ {command}");
            var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
            using (var process = Process.Start(psi)!)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                using var timeout = new CancellationTokenSource((int?)p["timeoutMs"] ?? 30000);
                try { await process.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { process.Kill(entireProcessTree: true); throw new TimeoutException("command timed out"); }
                if (keep && (await output).Length > 0) session.Add("output", await output);
                if (keep && (await errors).Length > 0) session.Add("error", await errors);
                return new JsonObject { ["psSessionId"] = SessionId(p), ["exitCode"] = process.ExitCode, ["output"] = await output, ["errors"] = await errors };
            }
        case "powershell_session_close":
            Known(p);
            sessions.TryRemove(SessionId(p), out _);
            return new JsonObject { ["psSessionId"] = SessionId(p), ["closed"] = true };
        case "ps.session.list":
            return new JsonObject
            {
                ["sessions"] = new JsonArray(sessions.Select(kv => (JsonNode)new JsonObject
                {
                    ["sessionId"] = kv.Key, ["label"] = kv.Value.Label, ["frames"] = kv.Value.Count,
                }).ToArray()),
            };
        case "ps.session.replay":
            var since = (long?)p["sinceSeq"] ?? 0;
            var frames = sessions.TryGetValue(SessionId(p), out var replayed) ? replayed.After(since) : new JsonArray();
            return new JsonObject { ["sessionId"] = SessionId(p), ["frames"] = frames };
        default:
            throw new InvalidOperationException("unknown method: " + method);
    }
}

sealed class Session(string label)
{
    private readonly List<JsonObject> _frames = new();
    public string Label => label;
    public int Count { get { lock (_frames) return _frames.Count; } }

    public void Add(string kind, string text)
    {
        lock (_frames)
            _frames.Add(new JsonObject
            {
                ["seq"] = _frames.Count + 1, ["kind"] = kind, ["text"] = text,
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
    }

    public JsonArray After(long seq)
    {
        lock (_frames) return new JsonArray(_frames.Skip((int)Math.Max(0, seq)).Select(f => f.DeepClone()).ToArray());
    }
}
