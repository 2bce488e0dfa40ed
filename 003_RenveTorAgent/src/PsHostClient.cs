// TEMPORARY SKELETON (issue 6): replaced by the real client.
using System.Text.Json;
using System.Text.Json.Nodes;
namespace RenveTor.Agent;
public sealed class PsHostClient : IDisposable
{
    public bool IsReady => false;
    public Task<JsonElement> CallAsync(string method, JsonObject? @params) => throw new InvalidOperationException("pshost_not_ready");
    public void Dispose() { }
}
