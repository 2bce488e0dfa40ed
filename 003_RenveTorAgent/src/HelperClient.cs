// TEMPORARY SKELETON (issue 5): replaced by the real client.
using System.Text.Json;
using System.Text.Json.Nodes;
namespace RenveTor.Agent;
public sealed class HelperClient : IDisposable
{
    public HelperClient(string helperExePath) { }
    public bool IsReady => false;
    public bool IsSystemFallback => false;
    public uint ActiveSessionId => 0;
    public event Action? OnReady;
    public event Action<string, JsonElement>? OnEvent;
    public event Action<ReadOnlyMemory<byte>, long, bool>? OnVideoChunkBinary;
    public void Start() { }
    public Task<JsonElement> CallAsync(string method, JsonObject? @params = null) => throw new InvalidOperationException("helper_not_ready");
    public Task<bool> VideoControlAsync(JsonElement msg) => Task.FromResult(false);
    public Task<bool> WaitUntilReadyAsync(TimeSpan timeout) => Task.FromResult(false);
    public void PostInput(JsonElement input) { }
    public bool RestartInSession(uint sessionId) => false;
    public void Dispose() { }
}
