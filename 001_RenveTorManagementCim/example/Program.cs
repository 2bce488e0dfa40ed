// Example of RenveTor.Management.Cim: a target from proxy-targets.json (in the RWS_DATA_DIR folder), a
// query with typed values and a DMTF date, a class method with parameters, an instance method and a
// delete. This machine has no WMI: the stand-in stubs/WmiStandIn serves the classes of its wmi-data.json.
using System.Text.Json;
using RenveTor.Management.Cim;
using RenveTor.Stubs.Wmi;

WmiStandIn.Register();

var target = ProxyTargetRef.FromParams(JsonDocument.Parse("""{"target":{"id":"this-pc","protocol":"cim"}}""").RootElement);
using var cim = ProxyTargetRegistry.CreateCimClient(target, CimNamespaces.CimV2);

var os = cim.First("SELECT * FROM Win32_OperatingSystem")!;
Console.WriteLine($"{os.GetString("Caption")} {os.GetString("Version")}: {os.GetInt32("NumberOfProcesses")} processes, "
    + $"{os.GetUInt64("TotalVisibleMemorySize")} KB, languages {string.Join(",", (string[])os["MUILanguages"]!)}, "
    + $"booted {os.GetDmtfDateTimeIso("LastBootUpTime")}");

foreach (var service in cim.Query("SELECT * FROM Win32_Service WHERE State = 'Running'"))
    Console.WriteLine($"running: {service.GetString("Name")}, pid {service.GetInt32("ProcessId")}, {service.Path}");

var create = cim.InvokeClassMethod("Win32_Share", "Create", new Dictionary<string, object?>
{
    ["Name"] = "Tools", ["Path"] = @"C:\Tools", ["Type"] = 0u,
});
var share = cim.First("SELECT * FROM Win32_Share WHERE Name = 'Tools'")!;
Console.WriteLine($"Win32_Share.Create: ReturnValue {create.ReturnValue}, {share.Path} -> {share.GetString("Path")}");

var set = cim.Invoke(share, "SetShareInfo", new Dictionary<string, object?> { ["Description"] = "Support tools" });
Console.WriteLine($"SetShareInfo: ReturnValue {set.ReturnValue}, description now \""
    + cim.First("SELECT * FROM Win32_Share WHERE Name = 'Tools'")!.GetString("Description") + "\"");

cim.Delete(share);
Console.WriteLine($"after Delete: {string.Join(", ", cim.Query("SELECT * FROM Win32_Share").Select(s => s.GetString("Name")))}");
Console.WriteLine($"Win32_Nope: {cim.Query("SELECT * FROM Win32_Nope").Count} rows");
