/*
 * Turns the optional "target" object of a tool's JSON parameters into a validated reference, and
 * lets tools refuse references that do not point at this machine. FromParams is the entry point. A
 * missing or null target yields the shared Local instance. Otherwise id, kind, protocol and
 * credentialRef are read through ReadOptionalString and checked against anchored character
 * patterns. IsLocal decides locality from fixed aliases or this machine's names, and
 * EnsureLocalOnly uses it to stop remote use.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenveTor.Management.Cim;

public sealed record ProxyTargetRef(
    string Id,
    string? Kind,
    string? Protocol,
    string? CredentialRef)
{
    /// <summary>
    /// Ids allow up to 256 characters and tokens up to 128. Credential references also allow '/'.
    /// Each pattern is anchored at both ends, so the whole value must match.
    /// </summary>
    private static readonly Regex IdRe = new("^[A-Za-z0-9._:\\-]{1,256}$", RegexOptions.Compiled);
    private static readonly Regex TokenRe = new("^[A-Za-z0-9._:\\-]{1,128}$", RegexOptions.Compiled);
    private static readonly Regex CredentialRefRe = new("^[A-Za-z0-9._:/\\-]{1,256}$", RegexOptions.Compiled);

    /// <summary>
    /// Shared result for requests with no target; its null kind, protocol and credentialRef mean
    /// none was given.
    /// </summary>
    public static ProxyTargetRef Local { get; } = new("local", null, null, null);

    /// <summary>
    /// The alias checks ignore case and short-circuit before the machine-name lookup, so 'LOCAL' or
    /// '.' never query the host name.
    /// </summary>
    public bool IsLocal => Id.Equals("local", StringComparison.OrdinalIgnoreCase)
                           || Id.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                           || Id.Equals(".", StringComparison.OrdinalIgnoreCase)
                           || IsCurrentMachineName(Id);

    public static ProxyTargetRef FromParams(JsonElement parameters)
    {
        if (parameters.ValueKind != JsonValueKind.Object)
            return Local;
        if (!parameters.TryGetProperty("target", out var rawTarget)
            || rawTarget.ValueKind == JsonValueKind.Null
            || rawTarget.ValueKind == JsonValueKind.Undefined)
        {
            // Even with no target, older flat keys such as host or port must be absent, null or
            // blank. A request that names another host this way is refused instead of running
            // locally.
            RejectAmbiguousLegacyTargetKeys(parameters);
            return Local;
        }
        if (rawTarget.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("target invalide.");

        // The id is trimmed before validation, so ' srv1 ' is stored as 'srv1'. An id that is
        // blank after trimming is reported as missing rather than invalid.
        var id = ReadOptionalString(rawTarget, "id")?.Trim();
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("target.id requis.");
        if (!IdRe.IsMatch(id))
            throw new ArgumentException("target.id invalide.");

        var kind = ReadOptionalToken(rawTarget, "kind");
        var protocol = ReadOptionalToken(rawTarget, "protocol");
        // A credentialRef that trims to empty skips the pattern check and is kept as an empty
        // string.
        var credentialRef = ReadOptionalString(rawTarget, "credentialRef")?.Trim();
        if (!string.IsNullOrEmpty(credentialRef) && !CredentialRefRe.IsMatch(credentialRef))
            throw new ArgumentException("target.credentialRef invalide.");

        return new ProxyTargetRef(id, kind, protocol, credentialRef);
    }

    public void EnsureLocalOnly(string toolName)
    {
        if (IsLocal)
            return;
        throw new NotSupportedException(
            $"{toolName}: target distant '{Id}' non supporte dans ce build. Le resolver proxy-targets/credentialRef doit etre active avant CIM remote.");
    }

    private static string? ReadOptionalToken(JsonElement obj, string name)
    {
        var value = ReadOptionalString(obj, name)?.Trim();
        if (string.IsNullOrEmpty(value))
            return null;
        if (!TokenRe.IsMatch(value))
            throw new ArgumentException($"target.{name} invalide.");
        return value;
    }

    private static string? ReadOptionalString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"target.{name} doit etre une chaine.");
        return value.GetString();
    }

    private static void RejectAmbiguousLegacyTargetKeys(JsonElement parameters)
    {
        foreach (var key in new[] { "targetId", "sshTargetId", "sqlTargetId", "host", "port" })
        {
            // A key counts as used when it is present and either not a string (a number, so port:
            // 0 is refused) or a string with non-blank content. An empty string is tolerated.
            if (parameters.TryGetProperty(key, out var value)
                && value.ValueKind != JsonValueKind.Null
                && (value.ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(value.GetString())))
            {
                throw new ArgumentException($"{key} ne doit pas etre utilise pour les tools proxy. Utiliser target.id explicite.");
            }
        }
    }

    private static bool IsCurrentMachineName(string value)
    {
        // Normalize trims spaces, then leading and trailing dots, then lowercases, so ' SRV1. '
        // becomes 'srv1'.
        static string Normalize(string value)
            => value.Trim().Trim('.').ToLowerInvariant();

        var normalized = Normalize(value);
        if (normalized.Length == 0)
            return false;

        var machine = Normalize(Environment.MachineName);
        if (normalized == machine)
            return true;

        var host = Normalize(System.Net.Dns.GetHostName());
        if (normalized == host)
            return true;

        // Falls back to the first DNS label. For a machine named SRV1, 'srv1.corp.lan' splits to
        // 'srv1' and matches, while 'srv10.corp.lan' does not.
        return normalized.Split('.')[0] == machine;
    }
}
