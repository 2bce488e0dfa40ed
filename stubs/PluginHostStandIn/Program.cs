// STAND-IN for the plug-in host program (the program that loads plug-ins and hands them IPluginSdk):
// not a rebuild of it. The agent's PluginHostClient starts it as `PluginHostStandIn --plugins-dir <dir>`
// and speaks one JSON object per line over its standard input/output. It "loads" the plug-ins whose
// manifest.yaml declares tools (read with the agent's PluginManifestScanner, no assembly is loaded),
// announces {"method":"ready","params":{"methods":[...],"loaded":[...]}}, then answers:
//   invoke {tool,params,jobId}        -> {ok:true,result:{tool,params}} for a declared tool (an unloaded
//                                        plug-in is loaded again on use), after a plugin/job.event sent
//                                        for the relay as {"relay":{...}}; else {ok:false,error}
//   plugin.unload {pluginId|all}      -> {unloaded,loaded}
//   plugin.snapshot                   -> {installed,loaded,invocations}
//   ps.history.replay / cli.history.replay {sessionId,sinceSeq}
//                                     -> {sessionId,frames}: the invocations seen whose params carried
//                                        that sessionId, after sinceSeq
//   shutdown                          -> exits
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Agent;
using RenveTor.Plugin.Abstractions;

var dir = args.SkipWhile(a => a != "--plugins-dir").Skip(1).FirstOrDefault() ?? "plugins";
var manifests = new PluginManifestScanner(dir);
var loaded = new SortedSet<string>(manifests.Plugins.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
var seen = new List<JsonObject>();
string[] methods = ["invoke", "plugin.unload", "plugin.snapshot", "ps.history.replay", "cli.history.replay", "shutdown"];

JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)v).ToArray());
void Write(object line) => Console.WriteLine(JsonSerializer.Serialize(line));

Write(new JsonObject { ["method"] = "ready", ["params"] = new JsonObject { ["methods"] = Strings(methods), ["loaded"] = Strings(loaded) } });

string? line;
while ((line = Console.ReadLine()) != null)
{
    JsonObject request;
    try { request = JsonNode.Parse(line)!.AsObject(); }
    catch (Exception ex) { Console.Error.WriteLine("bad line: " + ex.Message); continue; }
    var id = (string?)request["id"];
    var method = (string?)request["method"];
    if (method == "shutdown") break;
    try { Write(new JsonObject { ["id"] = id, ["result"] = Handle(method, request["params"] as JsonObject ?? new JsonObject()) }); }
    catch (Exception ex) { Write(new JsonObject { ["id"] = id, ["error"] = ex.Message }); }
}

JsonNode Handle(string? method, JsonObject p)
{
    switch (method)
    {
        case "invoke":
            var tool = (string?)p["tool"] ?? "";
            if (!manifests.ToolToPlugin.TryGetValue(tool, out var pluginId))
                return new JsonObject { ["ok"] = false, ["error"] = "unknown tool: " + tool };
            loaded.Add(pluginId);
            var jobId = (string?)p["jobId"] ?? "";
            var toolParams = p["params"]?.DeepClone();
            seen.Add(new JsonObject
            {
                ["seq"] = seen.Count + 1, ["tool"] = tool, ["pluginId"] = pluginId, ["jobId"] = jobId,
                ["sessionId"] = (toolParams as JsonObject)?["sessionId"]?.DeepClone(),
            });
            Write(WsMessages.Relay(WsMessages.PluginJobEvent(pluginId, jobId, 1, new JsonObject { ["state"] = "done" })));
            return new JsonObject { ["ok"] = true, ["result"] = new JsonObject { ["tool"] = tool, ["params"] = toolParams } };
        case "plugin.unload":
            var unloaded = loaded.Where(x => (bool?)p["all"] == true || string.Equals(x, (string?)p["pluginId"], StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var u in unloaded) loaded.Remove(u);
            return new JsonObject { ["unloaded"] = Strings(unloaded), ["loaded"] = Strings(loaded) };
        case "plugin.snapshot":
            return new JsonObject
            {
                ["installed"] = Strings(manifests.Plugins.Select(x => x.Id)), ["loaded"] = Strings(loaded),
                ["invocations"] = new JsonArray(seen.Select(s => (JsonNode?)s.DeepClone()).ToArray()),
            };
        case "ps.history.replay":
        case "cli.history.replay":
            var sessionId = (string?)p["sessionId"];
            var since = (long?)p["sinceSeq"] ?? 0;
            var frames = seen.Where(s => (string?)s["sessionId"] == sessionId && (int)s["seq"]! > since);
            return new JsonObject { ["sessionId"] = sessionId, ["frames"] = new JsonArray(frames.Select(s => (JsonNode?)s.DeepClone()).ToArray()) };
        default:
            throw new InvalidOperationException("unknown method: " + method);
    }
}
