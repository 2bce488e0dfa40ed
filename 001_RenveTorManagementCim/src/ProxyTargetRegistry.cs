/*
 * Holds the allow-list of proxy targets read from proxy-targets.json and checks each request's
 * ProxyTargetRef against it before a CIM client is built. CreateCimClient calls Resolve with
 * protocol 'cim'. Resolve either synthesizes a config for the local host or calls Load, which
 * reads and validates the whole file on every call, and then checks protocol and credential
 * reference. ParseTarget and its helpers turn each JSON entry into a ProxyTargetConfig, throwing
 * on most malformed fields while defaulting kind, label and timeout.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using RenveTor.Shared;

namespace RenveTor.Management.Cim;

public sealed record ProxyTargetConfig(
    string Id,
    string Label,
    string Kind,
    string Host,
    IReadOnlySet<string> AllowedProtocols,
    IReadOnlySet<int> AllowedPorts,
    string? CredentialRef,
    TimeSpan Timeout)
{
    /// <summary>
    /// Only the literal id 'local' counts here, unlike ProxyTargetRef.IsLocal, which also accepts
    /// aliases and machine names. Resolve returns that id for every local request.
    /// </summary>
    public bool IsLocal
        => Id.Equals("local", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case sensitivity follows the set's own comparer; the sets built in this file ignore case.
    /// </summary>
    public bool AllowsProtocol(string protocol)
        => AllowedProtocols.Contains(protocol);

    /// <summary>
    /// An empty port set means no restriction, so a missing key or an allowedPorts of [] allows
    /// every port.
    /// </summary>
    public bool AllowsPort(int port)
        => AllowedPorts.Count == 0 || AllowedPorts.Contains(port);
}

public static class ProxyTargetRegistry
{
    public static string GetDefaultPath()
    {
        // When the setting is blank the default data directory under ProgramData is used; the file
        // name is always proxy-targets.json.
        var dataDir = WindowsRuntimeSettings.GetString("Agent", "RWS_DATA_DIR", "DataDir");
        if (string.IsNullOrWhiteSpace(dataDir))
            dataDir = @"C:\ProgramData\RenveTor";
        return Path.Combine(dataDir, "proxy-targets.json");
    }

    public static ProxyTargetConfig Resolve(ProxyTargetRef target, string protocol)
    {
        // A protocol named in the request must equal the one the caller needs, ignoring case. This
        // is checked before any locality or file lookup, so a mismatched local request fails too.
        if (!string.IsNullOrWhiteSpace(target.Protocol)
            && !target.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                $"target '{target.Id}' demande le protocole '{target.Protocol}', attendu '{protocol}'.");

        // Local requests never read the file. They get a config allowing just the requested
        // protocol, any port, no credential and a 10 second timeout, and a credentialRef on them
        // is refused.
        if (target.IsLocal)
        {
            if (!string.IsNullOrWhiteSpace(target.CredentialRef))
                throw new NotSupportedException("credentialRef local non supporte dans ce build.");
            return new ProxyTargetConfig(
                "local",
                "Local host",
                target.Kind ?? "windows",
                "localhost",
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { protocol },
                new HashSet<int>(),
                null,
                TimeSpan.FromSeconds(10));
        }

        // Remote ids are matched ignoring case. A missing file surfaces as FileNotFoundException
        // from Load, and a file with no matching id as 'target inconnu'.
        var configured = Load().FirstOrDefault(t =>
            t.Id.Equals(target.Id, StringComparison.OrdinalIgnoreCase));
        if (configured is null)
            throw new InvalidOperationException($"target inconnu: '{target.Id}'.");
        if (!configured.AllowsProtocol(protocol))
            throw new UnauthorizedAccessException(
                $"target '{target.Id}' n'autorise pas le protocole '{protocol}'.");
        // When the request names a credentialRef it must equal the configured one, ignoring case.
        // If the config has none, any non-blank request value fails here.
        if (!string.IsNullOrWhiteSpace(target.CredentialRef)
            && !string.Equals(target.CredentialRef, configured.CredentialRef, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(
                "credentialRef ne correspond pas a la target policy.");

        return configured;
    }

    public static CimClient CreateCimClient(ProxyTargetRef target, string namespaceName)
    {
        var cfg = Resolve(target, "cim");
        if (cfg.IsLocal)
            return CimClient.Local(namespaceName);

        // Resolve already guarantees the request's credentialRef is absent (or blank) or equal to
        // the configured one, ignoring case.
        var credentialRef = string.IsNullOrWhiteSpace(target.CredentialRef) ? cfg.CredentialRef : target.CredentialRef;
        // With no reference on either side the remote client gets a null credential. Otherwise the
        // vault lookup result is passed along with the configured host and timeout.
        var credential = string.IsNullOrWhiteSpace(credentialRef)
            ? null
            : ProxyCredentialVault.ResolveWindowsPassword(credentialRef);
        return CimClient.Remote(namespaceName, cfg.Host, cfg.Timeout, credential);
    }

    /// <summary>
    /// Ids are limited to 128 characters. Hosts are limited to 253 and may not contain ':', so
    /// host:port or IPv6 forms are rejected. Credential references may contain '/'.
    /// </summary>
    private static readonly Regex IdRe = new("^[A-Za-z0-9._:\\-]{1,128}$", RegexOptions.Compiled);
    private static readonly Regex HostRe = new("^[A-Za-z0-9._\\-]{1,253}$", RegexOptions.Compiled);
    private static readonly Regex TokenRe = new("^[A-Za-z0-9._:\\-]{1,128}$", RegexOptions.Compiled);
    private static readonly Regex CredentialRefRe = new("^[A-Za-z0-9._:/\\-]{1,256}$", RegexOptions.Compiled);

    public static IReadOnlyList<ProxyTargetConfig> Load(string? path = null)
    {
        path ??= GetDefaultPath();
        if (!File.Exists(path))
            throw new FileNotFoundException("proxy_targets_config_missing", path);

        // The document is disposed when Load returns; the configs hold only strings, numbers and
        // sets, not JsonElement references.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // A file without a 'targets' array is not an error. The list is empty and every remote
        // Resolve then reports an unknown target.
        if (!doc.RootElement.TryGetProperty("targets", out var targets)
            || targets.ValueKind != JsonValueKind.Array)
            return Array.Empty<ProxyTargetConfig>();

        var configs = new List<ProxyTargetConfig>();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in targets.EnumerateArray())
        {
            // Non-object entries are skipped silently, but a malformed object throws and aborts
            // the whole load.
            if (item.ValueKind != JsonValueKind.Object) continue;
            var target = ParseTarget(item);
            // Duplicate ids are compared ignoring case, so 'SRV1' and 'srv1' in one file make Load
            // throw.
            if (!ids.Add(target.Id))
                throw new InvalidOperationException($"target duplique dans proxy-targets.json: '{target.Id}'.");
            configs.Add(target);
        }
        return configs;
    }

    private static ProxyTargetConfig ParseTarget(JsonElement item)
    {
        var id = RequiredToken(item, "id", IdRe);
        var host = RequiredToken(item, "host", HostRe);
        var kind = OptionalToken(item, "kind", TokenRe) ?? "windows";
        // Label defaults to the id and is cut to its first 200 characters.
        var label = OptionalString(item, "label") ?? id;
        if (label.Length > 200)
            label = label[..200];
        var credentialRef = OptionalToken(item, "credentialRef", CredentialRefRe);
        var timeout = ReadTimeout(item);
        var allowedPorts = ReadAllowedPorts(item);

        var allowedProtocols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (item.TryGetProperty("allowedProtocols", out var protocols)
            && protocols.ValueKind == JsonValueKind.Array)
        {
            foreach (var protocol in protocols.EnumerateArray())
            {
                // Unlike ports, bad protocol entries are dropped without error. A target whose
                // list ends up empty allows no protocol, and Resolve rejects every request for it.
                if (protocol.ValueKind != JsonValueKind.String) continue;
                var value = protocol.GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value) && TokenRe.IsMatch(value))
                    allowedProtocols.Add(value);
            }
        }

        return new ProxyTargetConfig(
            id,
            label,
            kind,
            host,
            allowedProtocols,
            allowedPorts,
            credentialRef,
            timeout);
    }

    /// <summary>
    /// Absent, null and blank values are all reported as missing.
    /// </summary>
    private static string RequiredToken(JsonElement item, string key, Regex regex)
    {
        var value = OptionalToken(item, key, regex);
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{key} requis dans proxy-targets.json.");
        return value;
    }

    private static string? OptionalToken(JsonElement item, string key, Regex regex)
    {
        var value = OptionalString(item, key)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!regex.IsMatch(value))
            throw new ArgumentException($"{key} invalide dans proxy-targets.json.");
        return value;
    }

    private static string? OptionalString(JsonElement item, string key)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"{key} doit etre une chaine dans proxy-targets.json.");
        return value.GetString();
    }

    private static TimeSpan ReadTimeout(JsonElement item)
    {
        if (!item.TryGetProperty("timeoutMs", out var timeout) || timeout.ValueKind == JsonValueKind.Null)
            return TimeSpan.FromSeconds(10);
        // Only integral numbers that fit in an Int32 are accepted; 1500.5 or a string throws.
        if (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var ms))
            throw new ArgumentException("timeoutMs invalide dans proxy-targets.json.");
        // Out-of-range values are clamped rather than rejected: 500 becomes 1000 ms and 120000
        // becomes 60000 ms.
        ms = Math.Clamp(ms, 1000, 60000);
        return TimeSpan.FromMilliseconds(ms);
    }

    private static IReadOnlySet<int> ReadAllowedPorts(JsonElement item)
    {
        var ports = new HashSet<int>();
        if (!item.TryGetProperty("allowedPorts", out var arr)
            || arr.ValueKind == JsonValueKind.Null)
            return ports;
        if (arr.ValueKind != JsonValueKind.Array)
            throw new ArgumentException("allowedPorts invalide dans proxy-targets.json.");

        foreach (var element in arr.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var port))
                throw new ArgumentException("allowedPorts invalide dans proxy-targets.json.");
            // Each port must lie in 1..65535; duplicates collapse in the set.
            if (port < 1 || port > 65535)
                throw new ArgumentException("allowedPorts hors plage dans proxy-targets.json.");
            ports.Add(port);
        }
        return ports;
    }
}
