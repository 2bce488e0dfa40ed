using System.Text.Json;
using RenveTor.Management.Cim;

namespace RenveTor.Tests;

public class CimProxyTargetTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cim-targets").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, string json)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, json);
        return path;
    }

    private static ProxyTargetRef FromParams(string json) => ProxyTargetRef.FromParams(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Target_params_fall_back_to_local_only_without_any_target()
    {
        Assert.Same(ProxyTargetRef.Local, FromParams("[]"));
        Assert.Same(ProxyTargetRef.Local, FromParams("""{"target":null,"host":" ","targetId":null}"""));
        foreach (var legacy in new[] { """{"host":"srv01"}""", """{"port":22}""", """{"target":"srv01"}""" })
            Assert.Throws<ArgumentException>(() => FromParams(legacy));
    }

    [Fact]
    public void Target_ids_and_tokens_are_validated()
    {
        Assert.Equal(new ProxyTargetRef("srv01.corp:1", "windows", null, "vault/admin"),
            FromParams("""{"target":{"id":" srv01.corp:1 ","kind":"windows","protocol":" ","credentialRef":"vault/admin"}}"""));
        foreach (var bad in new[] { """{"id":" "}""", """{"id":"a b"}""", """{"id":"a/b"}""", """{"id":5}""",
                     $$"""{"id":"{{new string('a', 257)}}"}""", """{"id":"a","kind":"x y"}""", """{"id":"a","credentialRef":"a b"}""" })
            Assert.Throws<ArgumentException>(() => FromParams($$"""{"target":{{bad}}}"""));
    }

    [Fact]
    public void Local_names_never_reach_the_registry()
    {
        foreach (var id in new[] { "local", "LOCALHOST", ".", Environment.MachineName, Environment.MachineName + ".corp.example." })
            Assert.True(new ProxyTargetRef(id, null, null, null).IsLocal, id);
        var remote = new ProxyTargetRef("srv-remote-01", null, null, null);
        Assert.False(remote.IsLocal);
        Assert.Throws<NotSupportedException>(() => remote.EnsureLocalOnly("cim.query"));

        var local = ProxyTargetRegistry.Resolve(ProxyTargetRef.Local, "cim");
        Assert.True(local.IsLocal && local.AllowsProtocol("CIM") && local.AllowsPort(5985));
        Assert.Equal(TimeSpan.FromSeconds(10), local.Timeout);
        Assert.Throws<NotSupportedException>(() => ProxyTargetRegistry.Resolve(ProxyTargetRef.Local with { CredentialRef = "vault/admin" }, "cim"));
    }

    [Fact]
    public void The_targets_file_clamps_timeouts_and_refuses_malformed_entries()
    {
        var targets = ProxyTargetRegistry.Load(Write("t.json", $$"""
            {"targets":[1,
              {"id":"a","host":"h1","timeoutMs":500,"allowedProtocols":["cim"," ssh ","bad proto",3],"allowedPorts":[22]},
              {"id":"b","host":"h2","timeoutMs":120000,"label":"{{new string('x', 250)}}"},
              {"id":"c","host":"h3","timeoutMs":null}]}
            """));
        Assert.Equal(new[] { 1000.0, 60000, 10000 }, targets.Select(t => t.Timeout.TotalMilliseconds));
        Assert.Equal(new[] { "cim", "ssh" }, targets[0].AllowedProtocols.Order());
        Assert.True(targets[0].AllowsPort(22) && !targets[0].AllowsPort(23) && targets[1].AllowsPort(23));
        Assert.Equal((200, "windows", "c"), (targets[1].Label.Length, targets[2].Kind, targets[2].Label));

        Assert.Throws<InvalidOperationException>(() => ProxyTargetRegistry.Load(Write("d.json", """{"targets":[{"id":"A","host":"h"},{"id":"a","host":"h"}]}""")));
        foreach (var bad in new[] { """{"id":"a","host":"h","timeoutMs":1.5}""", """{"id":"a","host":"h","timeoutMs":"5000"}""",
                     """{"id":"a","host":"h","allowedPorts":[70000]}""", """{"id":"a","host":"h a"}""", """{"id":"a"}""" })
            Assert.Throws<ArgumentException>(() => ProxyTargetRegistry.Load(Write("b.json", $$"""{"targets":[{{bad}}]}""")));
        Assert.Empty(ProxyTargetRegistry.Load(Write("e.json", "{}")));
        Assert.Throws<FileNotFoundException>(() => ProxyTargetRegistry.Load(Path.Combine(_dir, "none.json")));
    }

    [Fact]
    public void Resolve_holds_a_remote_target_to_its_protocols_and_credential()
    {
        Write("proxy-targets.json", """
            {"targets":[{"id":"srv01","host":"srv01.corp","allowedProtocols":["cim"],"credentialRef":"vault/srv01"},
                        {"id":"ssh01","host":"ssh01.corp","allowedProtocols":["ssh"]}]}
            """);
        var saved = Environment.GetEnvironmentVariable("RWS_DATA_DIR");
        Environment.SetEnvironmentVariable("RWS_DATA_DIR", _dir);
        try
        {
            Assert.Equal("srv01.corp", ProxyTargetRegistry.Resolve(new("SRV01", null, "CIM", "VAULT/srv01"), "cim").Host);
            Assert.Throws<UnauthorizedAccessException>(() => ProxyTargetRegistry.Resolve(new("srv01", null, "ssh", null), "cim"));
            Assert.Throws<UnauthorizedAccessException>(() => ProxyTargetRegistry.Resolve(new("srv01", null, null, "vault/other"), "cim"));
            Assert.Throws<UnauthorizedAccessException>(() => ProxyTargetRegistry.Resolve(new("ssh01", null, null, null), "cim"));
            Assert.Throws<InvalidOperationException>(() => ProxyTargetRegistry.Resolve(new("srv02", null, null, null), "cim"));
            // A blank credentialRef in the request counts as none: the configured one is asked of the vault
            // (here missing), not dropped for the process identity.
            Assert.Throws<FileNotFoundException>(() => ProxyTargetRegistry.CreateCimClient(
                FromParams("""{"target":{"id":"srv01","credentialRef":" "}}"""), CimNamespaces.CimV2));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RWS_DATA_DIR", saved);
        }
    }

    [Fact]
    public void Vault_metadata_loads_and_plain_text_secrets_are_refused()
    {
        var blob = Convert.ToBase64String([1, 2, 3]);
        var path = Write("c.json", $$"""
            {"credentials":["skip",
              {"ref":"vault/srv01","kind":"windows-password","username":" Admin ","domain":" ","passwordDpapi":"{{blob}}","password":null},
              {"ref":"api","kind":"token","username":"svc","domain":"CORP","passwordDpapi":"{{blob}}"}]}
            """);
        var meta = ProxyCredentialVault.LoadMetadata(path);
        Assert.Equal(new ProxyCredentialMetadata("vault/srv01", "windows-password", "Admin", null!), meta[0]);
        Assert.Equal("CORP", meta[1].Domain);
        Assert.Throws<NotSupportedException>(() => ProxyCredentialVault.ResolveWindowsPassword("API", path));
        Assert.Throws<InvalidOperationException>(() => ProxyCredentialVault.ResolveWindowsPassword("vault/none", path));
        Assert.Throws<ArgumentException>(() => ProxyCredentialVault.ResolveWindowsPassword(" vault/srv01", path));

        // A plain-text field refuses the whole file, before the entry itself is read.
        foreach (var field in new[] { "password", "plainPassword", "passwordBase64", "secret", "token" })
            Assert.Throws<InvalidOperationException>(() => ProxyCredentialVault.LoadMetadata(Write("p.json", $$"""{"credentials":[{"{{field}}":"x"}]}""")));
        Assert.Throws<InvalidOperationException>(() => ProxyCredentialVault.LoadMetadata(Write("d.json",
            $$"""{"credentials":[{"ref":"a","kind":"password","username":"u","passwordDpapi":"{{blob}}"},{"ref":"A","kind":"password","username":"u","passwordDpapi":"{{blob}}"}]}""")));
        Assert.Throws<ArgumentException>(() => ProxyCredentialVault.LoadMetadata(Write("b.json",
            """{"credentials":[{"ref":"a","kind":"password","username":"u","passwordDpapi":"not base64!"}]}""")));
    }
}
