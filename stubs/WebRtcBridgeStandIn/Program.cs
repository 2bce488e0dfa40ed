// STAND-IN for the WebRTC bridge (the agent's companion that carries the H.264 NAL units to the
// operators' peer connections): not a rebuild of it, no DTLS/SRTP/RTP. One JSON object a line:
// requests {id, method, params} on standard input, replies {"helperReply_":{id, result|error}} on
// standard output, where its events also go; its log goes to standard error (the agent's log).
//   createPeer {operatorId, sessionCode} → {sdp}: one peer per operator, with its own UDP port; the
//       offer SDP is built from the inputs, then the peer's ICE candidates follow as
//       {"type":"webrtc:ice",...,"fromBridge":true} (host ones, and a relay one per TURN URL)
//   setAnswer {operatorId, sdp}, addICECandidate {operatorId, candidate}, destroyPeer {operatorId}
//       → state changes as {"type":"webrtc:state","operatorId","state"} (new, connecting, connected, closed)
//   configureTurn {iceServers:[{urls, username, credential}]} → {count}; used by the next peers
//   pushNALU {sessionCode, keyframe, data} (no reply): counted; a delta unit before any keyframe is
//       dropped for a connected peer, which asks {"type":"keyframe:request","reason","operatorId"}
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var peers = new Dictionary<string, Peer>();
var iceServers = new JsonArray();
long naluCount = 0, naluBytes = 0;

void Emit(JsonObject line) => Console.Out.WriteLine(line.ToJsonString());
void State(Peer peer, string state)
{
    peer.State = state;
    Emit(new JsonObject { ["type"] = "webrtc:state", ["operatorId"] = peer.OperatorId, ["state"] = state });
}
Peer Known(JsonObject p)
    => peers.TryGetValue((string?)p["operatorId"] ?? "", out var peer) ? peer : throw new InvalidOperationException("unknown peer: " + p["operatorId"]);

string? line;
while ((line = Console.In.ReadLine()) != null)
{
    if (JsonNode.Parse(line) is not JsonObject request) continue;
    var p = request["params"] as JsonObject ?? new JsonObject();
    var method = (string?)request["method"];
    if (method == "pushNALU") { PushNalu(p); continue; }
    var after = new List<JsonObject>();
    var reply = new JsonObject { ["id"] = request["id"]?.DeepClone() };
    try { reply["result"] = Handle(method, p, after); }
    catch (Exception ex) { reply["error"] = ex.Message; }
    Emit(new JsonObject { ["helperReply_"] = reply });
    after.ForEach(Emit);
}

JsonNode Handle(string? method, JsonObject p, List<JsonObject> after)
{
    switch (method)
    {
        case "createPeer":
            var opId = (string?)p["operatorId"] ?? "";
            if (peers.Remove(opId, out var old)) old.Socket.Dispose();
            var peer = peers[opId] = new Peer(opId, (string?)p["sessionCode"] ?? "");
            var port = ((IPEndPoint)peer.Socket.Client.LocalEndPoint!).Port;
            var n = 0;
            foreach (var address in LocalAddresses())
                after.Add(Candidate(peer, $"candidate:{++n} 1 udp 2130706431 {address} {port} typ host"));
            foreach (var url in iceServers.SelectMany(s => s!["urls"]!.AsArray()).Select(u => (string)u!).Where(u => u.StartsWith("turn")))
            {
                var hostPort = url.Split(':', 2)[1].Split('?')[0];
                var relay = hostPort.Contains(':') ? hostPort.Replace(':', ' ') : hostPort + " 3478";
                var transport = url.Contains("transport=tcp") ? "tcp" : "udp";
                after.Add(Candidate(peer, $"candidate:{++n} 1 {transport} 16777215 {relay} typ relay raddr 0.0.0.0 rport 0"));
            }
            Console.Error.WriteLine($"peer {opId}: offer on udp port {port}, {n} candidate(s)");
            after.Insert(0, new JsonObject { ["type"] = "webrtc:state", ["operatorId"] = opId, ["state"] = "new" });
            return new JsonObject { ["sdp"] = Offer(peer) };
        case "setAnswer":
            var answered = Known(p);
            var sdp = (string?)p["sdp"] ?? "";
            if (!sdp.StartsWith("v=0")) throw new ArgumentException("answer is not an SDP");
            answered.RemoteSdp = sdp;
            State(answered, answered.RemoteCandidates > 0 ? "connected" : "connecting");
            return new JsonObject { ["ok"] = true };
        case "addICECandidate":
            var target = Known(p);
            if (p["candidate"] is null) throw new ArgumentException("candidate missing");
            target.RemoteCandidates++;
            Console.Error.WriteLine($"peer {target.OperatorId}: remote candidate {p["candidate"]!.ToJsonString()}");
            if (target.RemoteSdp != null && target.State != "connected") State(target, "connected");
            return new JsonObject { ["ok"] = true };
        case "destroyPeer":
            var gone = Known(p);
            peers.Remove(gone.OperatorId);
            gone.Socket.Dispose();
            State(gone, "closed");
            return new JsonObject { ["ok"] = true };
        case "configureTurn":
            iceServers = (JsonArray)p["iceServers"]!.DeepClone();
            foreach (var s in iceServers)
                Console.Error.WriteLine($"TURN/STUN server {s!["urls"]!.ToJsonString()} username={s["username"]}");
            return new JsonObject { ["count"] = iceServers.Count };
        default:
            throw new InvalidOperationException("unknown method: " + method);
    }
}

void PushNalu(JsonObject p)
{
    var keyframe = (bool?)p["keyframe"] == true;
    naluCount++;
    naluBytes += Convert.FromBase64String((string?)p["data"] ?? "").Length;
    foreach (var peer in peers.Values.Where(x => x.State == "connected"))
    {
        if (keyframe) peer.HadKeyframe = true;
        else if (!peer.HadKeyframe)
            Emit(new JsonObject { ["type"] = "keyframe:request", ["reason"] = "no_keyframe_yet", ["operatorId"] = peer.OperatorId });
    }
    if (keyframe || naluCount % 100 == 0)
        Console.Error.WriteLine($"NAL units pushed: {naluCount} ({naluBytes} bytes), last keyframe={keyframe}");
}

JsonObject Candidate(Peer peer, string candidate) => new()
{
    ["type"] = "webrtc:ice", ["operatorId"] = peer.OperatorId, ["fromBridge"] = true,
    ["candidate"] = new JsonObject { ["candidate"] = candidate, ["sdpMid"] = "0", ["sdpMLineIndex"] = 0 },
};

IEnumerable<IPAddress> LocalAddresses()
{
    var addresses = NetworkInterface.GetAllNetworkInterfaces()
        .Where(i => i.OperationalStatus == OperationalStatus.Up)
        .SelectMany(i => i.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
        .ToList();
    return addresses.Count > 0 ? addresses : new[] { IPAddress.Loopback };
}

string Offer(Peer peer)
{
    var fingerprint = string.Join(':', SHA256.HashData(Encoding.UTF8.GetBytes(peer.Pwd)).Select(b => b.ToString("X2")));
    return string.Join("\r\n",
        "v=0",
        $"o=- {peer.SessionId} 2 IN IP4 127.0.0.1",
        $"s=RenveTor {peer.SessionCode}",
        "t=0 0",
        "a=group:BUNDLE 0",
        "m=video 9 UDP/TLS/RTP/SAVPF 96",
        "c=IN IP4 0.0.0.0",
        $"a=ice-ufrag:{peer.Ufrag}",
        $"a=ice-pwd:{peer.Pwd}",
        "a=ice-options:trickle",
        $"a=fingerprint:sha-256 {fingerprint}",
        "a=setup:actpass",
        "a=mid:0",
        "a=sendonly",
        $"a=msid:{peer.SessionCode} {peer.OperatorId}",
        "a=rtpmap:96 H264/90000",
        "a=fmtp:96 level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f",
        "");
}

sealed class Peer(string operatorId, string sessionCode)
{
    public string OperatorId => operatorId;
    public string SessionCode => sessionCode;
    public UdpClient Socket { get; } = new(new IPEndPoint(IPAddress.Any, 0));
    public long SessionId { get; } = Random.Shared.NextInt64(1, long.MaxValue);
    public string Ufrag { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
    public string Pwd { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
    public string State { get; set; } = "new";
    public string? RemoteSdp { get; set; }
    public int RemoteCandidates { get; set; }
    public bool HadKeyframe { get; set; }
}
