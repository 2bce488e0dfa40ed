// STAND-IN for the privileged host service (RenveTor.Host.Service, pipe server "RenveTor-Host-Priv"):
// a Windows SYSTEM service that sends the secure attention sequence and drives the virtual display
// driver. Neither exists here, so this plain stand-in serves the same pipe (.NET maps it to a local
// socket off Windows) with the replies HostPrivClient reads: one request line, one JSON line back.
//   "sas"                          -> {"ok":true,"sent":true}
//   {"cmd":"vdd","action":...}     -> {"ok":...,"error"?,...} with the display state it keeps
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

const string PipeName = "RenveTor-Host-Priv";
var vdd = new JsonObject { ["installed"] = false, ["enabled"] = false, ["displayCount"] = 0 };
Console.WriteLine($"== host-priv stand-in listening on pipe {PipeName}");

while (true)
{
    var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    await server.WaitForConnectionAsync();
    _ = Task.Run(() => ServeAsync(server));
}

async Task ServeAsync(NamedPipeServerStream pipe)
{
    await using var _ = pipe;
    try
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var line = await reader.ReadLineAsync();
        // A presence probe connects and closes without a request.
        if (string.IsNullOrWhiteSpace(line)) return;
        Console.WriteLine("<< " + line);
        var reply = line.Trim() == "sas" ? new JsonObject { ["ok"] = true, ["sent"] = true } : Vdd(line);
        var text = reply.ToJsonString();
        Console.WriteLine(">> " + text);
        await using var writer = new StreamWriter(pipe, leaveOpen: true);
        await writer.WriteLineAsync(text);
        await writer.FlushAsync();
    }
    catch (Exception ex) when (ex is IOException or JsonException) { Console.WriteLine("!! " + ex.Message); }
}

JsonObject Vdd(string line)
{
    var request = JsonNode.Parse(line) as JsonObject;
    if (request?["cmd"]?.GetValue<string>() != "vdd") return new JsonObject { ["ok"] = false, ["error"] = "unknown_command" };
    var action = request["action"]?.GetValue<string>();
    lock (vdd)
    {
        switch (action)
        {
            case "status": break;
            case "prepare": case "install": vdd["installed"] = true; break;
            case "uninstall": vdd["installed"] = false; vdd["enabled"] = false; vdd["displayCount"] = 0; break;
            case "enable":
                vdd["installed"] = true; vdd["enabled"] = true;
                vdd["displayCount"] = request["displayCount"]?.GetValue<int>() ?? Math.Max(1, vdd["displayCount"]!.GetValue<int>());
                break;
            case "disable": vdd["enabled"] = false; vdd["displayCount"] = 0; break;
            case "configure":
                foreach (var key in new[] { "resolution", "width", "height", "displayCount" })
                    if (request[key] is { } value) vdd[key] = value.DeepClone();
                break;
            case "select": vdd["sessionId"] = request["sessionId"]?.DeepClone(); break;
            default: return new JsonObject { ["ok"] = false, ["error"] = "invalid_action" };
        }
        var reply = (JsonObject)vdd.DeepClone();
        reply["ok"] = true;
        reply["action"] = action;
        return reply;
    }
}
