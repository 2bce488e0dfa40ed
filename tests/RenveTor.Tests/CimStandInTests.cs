using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using RenveTor.Agent;
using RenveTor.Management.Cim;
using RenveTor.Stubs.Wmi;

namespace RenveTor.Tests;

/// <summary>CimClient's own code over the WMI stand-in and its wmi-data.json.</summary>
public class CimStandInTests
{
    static CimStandInTests() => WmiStandIn.Register();

    [Fact]
    public void A_query_reads_typed_rows_and_a_class_the_data_lacks_gives_none()
    {
        using var cim = CimClient.Local(CimNamespaces.CimV2);

        var os = cim.First("SELECT * FROM Win32_OperatingSystem")!;
        Assert.Equal("Win32_OperatingSystem", os.ClassName);
        Assert.Equal(142, os.GetInt32("NumberOfProcesses"));
        Assert.Equal(16651260UL, os.GetUInt64("TotalVisibleMemorySize"));
        Assert.Equal(new[] { "fr-FR", "en-US" }, os["MUILanguages"]);
        Assert.Equal("2025-03-14T07:15:02.5000000Z", os.GetDmtfDateTimeIso("LastBootUpTime"));
        Assert.Null(os.GetDmtfDateTimeIso("Caption"));

        var running = cim.Query("SELECT * FROM Win32_Service WHERE State = 'running'");
        Assert.Equal(new[] { "Spooler", "WinRM" }, running.Select(r => r.GetString("Name")));
        Assert.Equal(true, running[0]["Started"]);
        Assert.EndsWith(@"\root\cimv2:Win32_Service.Name=""Spooler""", running[0].Path);

        Assert.Empty(cim.Query("SELECT * FROM Win32_Nope"));
        Assert.Null(cim.First("SELECT * FROM Win32_Nope"));
        // A failed enumeration is an error, not an empty result.
        Assert.Throws<COMException>(() => cim.Query("SELEC * FROM Win32_Service"));
    }

    [Fact]
    public void Methods_create_and_change_an_instance_that_Delete_removes()
    {
        using var cim = CimClient.Local(CimNamespaces.CimV2);

        var created = cim.InvokeClassMethod("Win32_Share", "Create",
            new Dictionary<string, object?> { ["Name"] = "Tools", ["Path"] = @"C:\Tools", ["Type"] = 0u });
        Assert.Equal(0u, created.ReturnValue);
        var share = cim.First(@"SELECT * FROM Win32_Share WHERE Path = 'C:\\Tools'")!;
        Assert.Equal(0, share["Type"]);

        var set = cim.Invoke(share, "SetShareInfo", new Dictionary<string, object?> { ["Description"] = "Support" });
        Assert.Equal(0u, set.ReturnValue);
        Assert.Equal("Support", cim.First("SELECT * FROM Win32_Share WHERE Name = 'Tools'")!.GetString("Description"));

        cim.Delete(share);
        Assert.Null(cim.First("SELECT * FROM Win32_Share WHERE Name = 'Tools'"));
        Assert.Throws<COMException>(() => cim.Delete(share));
        Assert.Throws<COMException>(() => cim.InvokeClassMethod("Win32_Nope", "Create", new Dictionary<string, object?> { ["Name"] = "x" }));
    }

    [Fact]
    public async Task The_services_tool_lists_the_services_of_the_data()
    {
        var result = await new BuiltinTools().ExecuteAsync("services", default);

        Assert.True(result!.Ok, result.Error);
        var update = ((JsonObject)result.Result!)["items"]!.AsArray()[2]!;
        Assert.Equal("""{"name":"wuauserv","displayName":"Windows Update","state":"Stopped","startMode":"Manual"}""", update.ToJsonString());
    }
}
