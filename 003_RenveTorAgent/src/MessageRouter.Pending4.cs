// TEMPORARY SKELETON (issue 4): delete once the real members exist.
using System.Text.Json;
namespace RenveTor.Agent;
public sealed partial class MessageRouter
{
    private Task HandleToolRequestAsync(JsonElement root, JsonElement body) => OnToolRequestAsync(root);
}
