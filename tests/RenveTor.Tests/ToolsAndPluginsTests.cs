using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenveTor.Agent;

namespace RenveTor.Tests;

/// <summary>Tool, plug-in and live-panel jobs through the router, with the plug-in host stand-in as its process.</summary>
public class ToolsAndPluginsTests
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    internal static readonly string SamplePlugins = Path.Combine(Root, "stubs/PluginHostStandIn/plugins");
    internal static readonly string HostStandIn = Path.Combine(Root, "stubs/PluginHostStandIn/bin",
        Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/', '\\')))!, "net10.0",
        OperatingSystem.IsWindows() ? "PluginHostStandIn.exe" : "PluginHostStandIn");

    /// <summary>Joined router whose plug-in host is up (its capabilities were sent).</summary>
    internal static async Task<RouterHarness> JoinedWithHostAsync()
    {
        var h = new RouterHarness(pluginHostExe: HostStandIn, pluginsDir: SamplePlugins);
        await h.JoinAsync();
        h.PluginHost.Start();
        var caps = h.Expect("plugin");
        Assert.Equal("capabilities", caps.GetProperty("op").GetString());
        return h;
    }

    internal static JsonElement ToolResult(RouterHarness h, string requestId)
    {
        while (true)
        {
            var msg = h.Expect("tool");
            if (msg.GetProperty("id").GetString() == requestId) return msg.GetProperty("payload");
        }
    }

    [Fact]
    public async Task Plugin_builtin_and_unknown_tools_come_back_as_tool_results()
    {
        using var h = await JoinedWithHostAsync();

        await h.HandleAsync("""{"type":"control:tool:request","requestId":"t1","tool":"watchguard_status","params":{"host":"fw1"}}""");
        var jobEvent = h.Expect("plugin");
        Assert.Equal("job.event", jobEvent.GetProperty("op").GetString());
        var plugin = ToolResult(h, "t1");
        Assert.True(plugin.GetProperty("ok").GetBoolean());
        Assert.Equal("watchguard_status", plugin.GetProperty("result").GetProperty("tool").GetString());
        Assert.Equal("fw1", plugin.GetProperty("result").GetProperty("params").GetProperty("host").GetString());

        await h.HandleAsync("""{"v":1,"family":"control","type":"tool","op":"request","id":"t2","payload":{"tool":"memory"}}""");
        var builtin = ToolResult(h, "t2");
        Assert.True(builtin.GetProperty("ok").GetBoolean());
        Assert.Equal(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, builtin.GetProperty("result").GetProperty("totalBytes").GetInt64());

        await h.HandleAsync("""{"type":"control:tool:request","requestId":"t3","tool":"no_such_tool"}""");
        var unknown = ToolResult(h, "t3");
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        Assert.Contains("no_such_tool", unknown.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_nested_list_in_a_manifest_tool_is_not_announced_as_tools()
    {
        var plugins = Path.Combine(Path.GetTempPath(), "rws-plugins-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(plugins, "demo"));
        File.WriteAllText(Path.Combine(plugins, "demo", "manifest.yaml"), """
            id: demo
            runtime: static-aot
            contributes:
              tools:
                - name: demo_status
                  tags:
                    - network
                    - readonly
                  destructive: false
            """);
        using var h = new RouterHarness(pluginHostExe: HostStandIn, pluginsDir: plugins);
        await h.JoinAsync();
        h.PluginHost.Start();
        var caps = h.Expect("plugin").GetProperty("payload").GetProperty("capabilities");
        Assert.Equal("""[{"name":"demo_status","destructive":false}]""", caps.GetProperty("plugins")[0].GetProperty("tools").GetRawText());
        Directory.Delete(plugins, recursive: true);
    }

    [Fact]
    public async Task Unload_and_snapshot_answer_from_the_host()
    {
        using var h = await JoinedWithHostAsync();
        Assert.Equal(new[] { "watchguard" }, h.PluginHost.GetLoadedPluginIds());

        await h.HandleAsync("""{"type":"control:plugin:unload","requestId":"u1","pluginId":"watchguard"}""");
        var unload = h.Expect("plugin");
        Assert.Equal("unload.result", unload.GetProperty("op").GetString());
        Assert.Equal("watchguard", unload.GetProperty("payload").GetProperty("result").GetProperty("unloaded")[0].GetString());
        Assert.Empty(h.PluginHost.GetLoadedPluginIds());

        await h.HandleAsync("""{"type":"control:plugin:snapshot","requestId":"s1"}""");
        var snapshot = h.Expect("plugin").GetProperty("payload");
        Assert.True(snapshot.GetProperty("ok").GetBoolean());
        Assert.Equal("watchguard", snapshot.GetProperty("result").GetProperty("installed")[0].GetString());
        Assert.Equal(0, snapshot.GetProperty("result").GetProperty("loaded").GetArrayLength());

        // Neither a plug-in nor all:true: refused before the host is asked.
        await h.HandleAsync("""{"type":"control:plugin:unload","requestId":"u2"}""");
        Assert.False(h.Expect("plugin").GetProperty("payload").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task A_live_panel_sends_data_until_unsubscribed()
    {
        using var h = new RouterHarness();
        await h.JoinAsync();
        await h.HandleAsync("""{"type":"live:panel:subscribe","topic":"disk","interval":100}""");
        for (var i = 0; i < 2; i++)
        {
            var data = h.Expect("panel").GetProperty("payload");
            Assert.Equal("disk", data.GetProperty("topic").GetString());
            Assert.Equal(JsonValueKind.Array, data.GetProperty("data").GetProperty("drives").ValueKind);
        }
        await h.HandleAsync("""{"type":"live:panel:unsubscribe","topic":"disk"}""");
        await Task.Delay(300);
        while (h.Sent.TryTake(out _)) { }
        await Task.Delay(500);
        Assert.DoesNotContain(h.Sent, m => m.GetProperty("type").GetString() == "panel");
    }

    [Fact]
    public async Task A_watchguard_credential_reaches_the_plugin_decrypted()
    {
        using var h = await JoinedWithHostAsync();
        await h.HandleAsync("""{"type":"agent:credential_key_request","requestId":"k1"}""");
        var key = h.Expect("agent:credential_key");
        var credential = Seal("s3cret \"x\"", key.GetProperty("kid").GetString()!, key.GetProperty("spki").GetString()!);

        await h.HandleAsync($$$"""{"type":"control:tool:request","requestId":"w1","tool":"watchguard_login","params":{"host":"fw1","credential":{{{credential}}}}}""");
        var got = ToolResult(h, "w1").GetProperty("result").GetProperty("params");
        Assert.Equal("s3cret \"x\"", got.GetProperty("password").GetString());
        Assert.False(got.TryGetProperty("credential", out _));

        // Sealed for another key: the tool is not run.
        await h.HandleAsync($$$"""{"type":"control:tool:request","requestId":"w2","tool":"watchguard_login","params":{"credential":{{{credential.Replace("sha256:", "sha256:0")}}}}}""");
        var refused = ToolResult(h, "w2");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("credential_key_mismatch", refused.GetProperty("error").GetString());
    }

    private static string Seal(string password, string kid, string spki)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(password);
        var sealedBytes = new byte[plain.Length + 16];
        using (var gcm = new AesGcm(aesKey, 16)) gcm.Encrypt(iv, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length));
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["alg"] = "RSA-OAEP-256+A256GCM", ["kid"] = kid,
            ["encryptedKey"] = Convert.ToBase64String(rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256)),
            ["iv"] = Convert.ToBase64String(iv), ["ciphertext"] = Convert.ToBase64String(sealedBytes),
        });
    }

    [Fact]
    public async Task A_host_that_dies_is_restarted_and_announces_its_plugins_again()
    {
        using var h = await JoinedWithHostAsync();
        var first = h.PluginHost.ProcessId!.Value;
        // No params: the plug-in gets an empty object.
        await h.HandleAsync("""{"type":"control:tool:request","requestId":"t1","tool":"watchguard_status"}""");
        Assert.True(ToolResult(h, "t1").GetProperty("ok").GetBoolean());

        Process.GetProcessById(first).Kill();
        var caps = h.Expect("plugin", 15000);
        Assert.Equal("capabilities", caps.GetProperty("op").GetString());
        Assert.NotEqual(first, h.PluginHost.ProcessId);
        await h.HandleAsync("""{"type":"control:tool:request","requestId":"t2","tool":"watchguard_status"}""");
        Assert.True(ToolResult(h, "t2").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Without_a_host_program_plugin_jobs_answer_unavailable()
    {
        using var h = new RouterHarness(pluginsDir: SamplePlugins);
        await h.JoinAsync();
        h.PluginHost.Start();

        await h.HandleAsync("""{"type":"control:tool:request","requestId":"t1","tool":"watchguard_status"}""");
        var result = ToolResult(h, "t1");
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Equal("plugin_host_unavailable", result.GetProperty("error").GetString());

        await h.HandleAsync("""{"type":"control:plugin:snapshot","requestId":"s1"}""");
        Assert.Equal("plugin_host_unavailable", h.Expect("plugin").GetProperty("payload").GetProperty("error").GetString());
    }
}

[CollectionDefinition("host policy environment", DisableParallelization = true)]
public class HostPolicyEnvironment;

/// <summary>RWS_HOST_ENFORCE_TOOL_CONSENT is process-wide: these run alone.</summary>
[Collection("host policy environment")]
public class ToolConsentTests
{
    [Fact]
    public async Task With_consent_enforced_a_destructive_tool_is_denied_unless_the_user_consents()
    {
        Environment.SetEnvironmentVariable("RWS_HOST_ENFORCE_TOOL_CONSENT", "1");
        try
        {
            using var h = await ToolsAndPluginsTests.JoinedWithHostAsync();
            await h.HandleAsync("""{"type":"control:tool:request","requestId":"c1","tool":"watchguard_login","params":{}}""");
            var denied = ToolsAndPluginsTests.ToolResult(h, "c1");
            Assert.False(denied.GetProperty("ok").GetBoolean());
            // consent_error while no helper can ask; a helper's refusal gives user_denied.
            Assert.StartsWith("denied_by_host: ", denied.GetProperty("error").GetString());

            // Declared destructive:false in its manifest: no consent needed.
            await h.HandleAsync("""{"type":"control:tool:request","requestId":"c2","tool":"watchguard_status","params":{}}""");
            Assert.True(ToolsAndPluginsTests.ToolResult(h, "c2").GetProperty("ok").GetBoolean());
        }
        finally { Environment.SetEnvironmentVariable("RWS_HOST_ENFORCE_TOOL_CONSENT", null); }
    }
}
