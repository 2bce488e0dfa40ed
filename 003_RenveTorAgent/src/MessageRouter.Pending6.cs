// TEMPORARY SKELETON (issue 6): delete once the real members exist.
using System.Text.Json;
namespace RenveTor.Agent;
public sealed partial class MessageRouter
{
    private Task OnSupportRequestAsync(JsonElement root) => throw new NotImplementedException();
}
