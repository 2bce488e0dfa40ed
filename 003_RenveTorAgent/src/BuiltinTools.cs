// TEMPORARY SKELETON (issue 4): replaced by the real tools.
using System.Text.Json;
using RenveTor.Plugin.Abstractions;
namespace RenveTor.Agent;
public sealed class BuiltinTools
{
    public static IReadOnlySet<string> ToolNames { get; } = new HashSet<string>();
    public Task<ToolResult?> ExecuteAsync(string toolName, JsonElement @params) => Task.FromResult<ToolResult?>(null);
}
