using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

/// <summary>
/// Jobs that go through the privileged-service and RDS-client stand-ins, or RWS_DATA_DIR: they set
/// process-wide state (the pipe, port 3389, the setting), so they run alone.
/// </summary>
[CollectionDefinition(nameof(HostPrivAndShadowTests), DisableParallelization = true)]
[Collection(nameof(HostPrivAndShadowTests))]
public class HostPrivAndShadowTests
{
    internal static string StandInDir(string name) =>
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "RenveTor.Tests"), Path.Combine("stubs", name));

    internal static JsonElement ExpectAudit(RouterHarness harness, string action, int timeoutMs = 10000)
    {
        while (true)
        {
            var evt = harness.Expect("audit:event", timeoutMs).GetProperty("event");
            if (evt.GetProperty("action").GetString() == action)
                return JsonDocument.Parse(evt.GetProperty("detail").GetString()!).RootElement;
        }
    }

    /// <summary>RWS_DATA_DIR pointed at a fresh folder holding the RDS client stand-in as the plug-in sidecar.</summary>
    private static string WithDataDir()
    {
        var data = Path.Combine(Path.GetTempPath(), "rws-data-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "plugins", "rds-client", "1"));
        Directory.CreateSymbolicLink(Path.Combine(data, "plugins", "rds-client", "1", "agent"), StandInDir("RdsClientStandIn"));
        Environment.SetEnvironmentVariable("RWS_DATA_DIR", data);
        return data;
    }

    [Fact]
    public async Task Sas_request_goes_to_the_host_service_and_reports_pipeOk_false_without_it()
    {
        using var harness = new RouterHarness();
        await harness.JoinAsync();
        await harness.HandleAsync("{\"type\":\"sas:request\"}");
        var without = harness.Expect("sas:result");
        Assert.False(without.GetProperty("pipeOk").GetBoolean());
        Assert.False(without.GetProperty("ok").GetBoolean());

        using var host = Process.Start("dotnet", Path.Combine(StandInDir("HostPrivStandIn"), "HostPrivStandIn.dll"));
        try
        {
            for (var i = 0; i < 40 && !await HostPrivClient.IsAvailableAsync(); i++) await Task.Delay(250);
            await harness.HandleAsync("{\"type\":\"sas:request\"}");
            var with = harness.Expect("sas:result");
            Assert.True(with.GetProperty("ok").GetBoolean());
            Assert.True(with.GetProperty("ackReceived").GetBoolean());
        }
        finally { host.Kill(entireProcessTree: true); }
    }

    [Fact]
    public async Task Rds_shadow_start_opens_a_loopback_session_that_shadow_stop_ends()
    {
        // The RDS server the client stand-in connects to: RdsLoopbackManager names 127.0.0.1:3389.
        var rdsServer = new TcpListener(IPAddress.Loopback, 3389);
        rdsServer.Start();
        WithDataDir();
        try
        {
            using var harness = new RouterHarness();
            await harness.JoinAsync();
            await harness.HandleAsync("{\"type\":\"rds:shadow_start\",\"requestId\":\"s1\",\"username\":\"alice\",\"domain\":\"CORP\",\"password\":\"pw\"}");
            using var client = await rdsServer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var started = ExpectAudit(harness, "agent_rds_shadow_start", 30000);
            Assert.True(started.GetProperty("ok").GetBoolean());
            var shadowId = started.GetProperty("shadowId").GetString()!;
            var mode = harness.Expect("rds:shadow_mode");
            Assert.Equal("rds", mode.GetProperty("mode").GetString());
            Assert.Equal(3389, mode.GetProperty("port").GetInt32());
            Assert.Equal("s1", mode.GetProperty("requestId").GetString());

            var stop = $"{{\"type\":\"rds:shadow_stop\",\"shadowId\":\"{shadowId}\"}}";
            await harness.HandleAsync(stop);
            Assert.True(ExpectAudit(harness, "agent_rds_shadow_stop").GetProperty("ok").GetBoolean());
            // The client was killed: its connection to the RDS server ends.
            Assert.Equal(0, await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
            await harness.HandleAsync(stop);
            Assert.False(ExpectAudit(harness, "agent_rds_shadow_stop").GetProperty("ok").GetBoolean());
        }
        finally
        {
            rdsServer.Stop();
            Environment.SetEnvironmentVariable("RWS_DATA_DIR", null);
        }
    }

    [Fact]
    public async Task Shadow_requests_without_a_usable_target_answer_mode_none()
    {
        using var harness = new RouterHarness();
        await harness.JoinAsync();
        // No credentials: an existing Windows session is shadowed, and this host lists none.
        await harness.HandleAsync("{\"type\":\"rds:shadow_start\",\"requestId\":\"s2\"}");
        Assert.Equal("session_introuvable", ExpectAudit(harness, "agent_rds_shadow_start").GetProperty("error").GetString());
        Assert.Equal("none", harness.Expect("rds:shadow_mode").GetProperty("mode").GetString());
        // A user without password cannot open a loopback session.
        await harness.HandleAsync("{\"type\":\"unattended:request_access\",\"requestId\":\"u1\",\"username\":\"bob\"}");
        Assert.Equal("credential_missing", ExpectAudit(harness, "agent_unattended_request_access").GetProperty("error").GetString());
        var mode = harness.Expect("rds:shadow_mode");
        Assert.Equal("none", mode.GetProperty("mode").GetString());
        Assert.Equal("u1", mode.GetProperty("requestId").GetString());
    }

    [Fact]
    public async Task Credential_vault_powershell_exec_resolves_the_ref_and_answers_the_dpapi_error_here()
    {
        var data = WithDataDir();
        try
        {
            File.WriteAllText(Path.Combine(data, "proxy-credentials.json"),
                "{\"credentials\":[{\"ref\":\"ops-admin\",\"kind\":\"windows-password\",\"username\":\"admin\",\"passwordDpapi\":\"AAAA\"}]}");
            using var harness = new RouterHarness();
            await harness.JoinAsync();
            await harness.HandleAsync("{\"type\":\"credential-vault:powershell_exec\",\"requestId\":\"p1\",\"credentialRef\":\"ops-admin\",\"command\":\"Get-Date\"}");
            var reply = harness.Expect("credential-vault:powershell_exec:result");
            Assert.Equal("p1", reply.GetProperty("requestId").GetString());
            Assert.False(reply.GetProperty("ok").GetBoolean());
            Assert.Contains("DPAPI", reply.GetProperty("error").GetString());

            await harness.HandleAsync("{\"type\":\"credential-vault:powershell_exec\",\"requestId\":\"p2\",\"credentialRef\":\"other\",\"command\":\"Get-Date\"}");
            Assert.Equal("credentialRef inconnu.", harness.Expect("credential-vault:powershell_exec:result").GetProperty("error").GetString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("RWS_DATA_DIR", null);
        }
    }
}
