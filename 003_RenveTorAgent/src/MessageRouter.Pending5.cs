// TEMPORARY SKELETON (issue 5): delete once the real members exist.
using System.Text.Json;
namespace RenveTor.Agent;
public sealed partial class MessageRouter
{
    private void OnVideoHostSet(JsonElement root) => throw new NotImplementedException();
    private void OnVideoHostStatus() => throw new NotImplementedException();
    private Task OnVirtualDisplayStartAsync(JsonElement root) => throw new NotImplementedException();
    private Task HandleViewOrControlAccessAsync(string level, (string Effective, string Allowed, int TimeoutSeconds, string TimeoutAction, bool PrivacyAllowed, bool PrivacyConsentRequired, bool BlockAllowed, bool BlockRequiresPrivacy, int GpoMonitorIndex) policy, JsonElement? operatorEl) => throw new NotImplementedException();
    private Task<bool> EnsureVideoStartAllowedAsync(HelperClient client, string source) => throw new NotImplementedException();
    private JsonElement InjectBinaryVideoFlag(JsonElement root) => throw new NotImplementedException();
    private string GetVideoSubscriberId(JsonElement root) => throw new NotImplementedException();
    private void ClearVideoStreamingWantedIfUnconfirmed() => throw new NotImplementedException();
}
