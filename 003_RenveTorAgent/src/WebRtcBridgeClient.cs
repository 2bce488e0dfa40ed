// TEMPORARY SKELETON (issue 6): replaced by the real client.
using System.Text.Json;
namespace RenveTor.Agent;
public sealed record IceServerConfig(string[] Urls, string Username, string Credential);
public sealed class WebRtcBridgeClient : IDisposable
{
    public bool IsConnected => false;
    public event Action<string, JsonElement>? OnICECandidate;
    public event Action<string, string>? OnConnectionState;
    public event Action<string, object?>? OnKeyframeRequest;
    public Task PushNALUAsync(string sessionCode, byte[] nalu, bool keyframe) => Task.CompletedTask;
    public Task<string> CreatePeerAsync(string operatorId, string sessionCode) => throw new NotImplementedException();
    public Task SetAnswerAsync(string operatorId, string sdp) => throw new NotImplementedException();
    public Task AddICECandidateAsync(string operatorId, JsonElement candidate) => throw new NotImplementedException();
    public Task DestroyPeerAsync(string operatorId) => throw new NotImplementedException();
    public Task ConfigureTurnAsync(IReadOnlyList<IceServerConfig> iceServers, CancellationToken ct) => throw new NotImplementedException();
    public void Dispose() { }
}
