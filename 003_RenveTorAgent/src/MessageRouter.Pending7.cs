// TEMPORARY SKELETON (issue 7): delete once the real members exist.
using System.Text.Json;
namespace RenveTor.Agent;
public sealed partial class MessageRouter
{
    private void OnRdpListSessions(JsonElement root) => throw new NotImplementedException();
    private void OnRdpCloseSession(JsonElement root) => throw new NotImplementedException();
    private void OnRdsShadowStart(JsonElement root) => throw new NotImplementedException();
    private void OnUnattendedRequestAccess(JsonElement root) => throw new NotImplementedException();
    private Task OnCredentialVaultPowerShellExecAsync(JsonElement root) => throw new NotImplementedException();
}
public sealed partial class AgentAuditSink
{
    private static string SafeAction(string action) => throw new NotImplementedException();
}
