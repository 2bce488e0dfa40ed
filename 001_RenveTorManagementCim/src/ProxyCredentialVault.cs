/*
 * Keeps proxy credentials in a JSON file where each password is stored only as a DPAPI
 * LocalMachine-protected base64 blob, and turns a reference back into the plaintext password or a
 * Windows credential. Every read goes through LoadEntries, which validates each entry against the
 * regexes, rejects plaintext secret fields and refuses references that repeat case-insensitively.
 * Upsert and Delete load the whole list, change it in memory and rewrite the file through
 * WriteEntries. WriteEntries serializes with the source-generated context to a temporary file
 * beside the target and then moves it over the target. References are compared ignoring case
 * throughout.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenveTor.Shared;

namespace RenveTor.Management.Cim;

public static partial class ProxyCredentialVault
{
    /// <summary>
    /// A reference is 1 to 256 letters, digits, dots, underscores, colons, slashes or hyphens, so
    /// "proxy/corp:main" matches and "proxy main" does not.
    /// </summary>
    private static readonly Regex CredentialRefRe = new(@"^[A-Za-z0-9._:/\-]{1,256}$", RegexOptions.Compiled);
    /// <summary>
    /// Backslash, slash, colon and line breaks are excluded, so "CORP\alice" is rejected and the
    /// domain has to be passed separately.
    /// </summary>
    private static readonly Regex UserNameRe = new(@"^[^\\/:*?""<>|\r\n]{1,256}$", RegexOptions.Compiled);
    /// <summary>
    /// Also used to validate the kind field in ParseEntry.
    /// </summary>
    private static readonly Regex DomainRe = new(@"^[A-Za-z0-9._\-]{1,128}$", RegexOptions.Compiled);

    public static string GetDefaultPath()
    {
        // A blank or missing setting falls back to the fixed ProgramData folder.
        var dataDir = WindowsRuntimeSettings.GetString("Agent", "RWS_DATA_DIR", "DataDir");
        if (string.IsNullOrWhiteSpace(dataDir))
            dataDir = @"C:\ProgramData\RenveTor";
        return Path.Combine(dataDir, "proxy-credentials.json");
    }

    public static ProxyWindowsCredential ResolveWindowsPassword(string credentialRef, string? path = null)
    {
        // The raw argument is matched without trimming, so " proxy1" fails here, whereas
        // ValidateCredentialRef would trim it first.
        if (!CredentialRefRe.IsMatch(credentialRef)) throw new ArgumentException("credentialRef invalide.");
        // LoadEntries has already rejected duplicates, so at most one entry can match; a missing
        // file surfaces as FileNotFoundException from LoadEntries.
        var entry = LoadEntries(path).FirstOrDefault(c => c.Ref.Equals(credentialRef, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("credentialRef inconnu.");
        if (!entry.Kind.Equals("windows-password", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("credentialRef n'est pas de type windows-password.");

        var password = UnprotectDpapiLocalMachine(entry.PasswordDpapi);
        return new ProxyWindowsCredential(entry.Ref, entry.UserName, entry.Domain, password);
    }

    /// <summary>
    /// Unlike ResolveWindowsPassword, this accepts both the "windows-password" and "password" kinds
    /// and returns only the secret.
    /// </summary>
    public static string ResolvePasswordSecret(string credentialRef, string? path = null)
    {
        if (!CredentialRefRe.IsMatch(credentialRef)) throw new ArgumentException("credentialRef invalide.");
        var entry = LoadEntries(path).FirstOrDefault(c => c.Ref.Equals(credentialRef, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("credentialRef inconnu.");
        if (!entry.Kind.Equals("windows-password", StringComparison.OrdinalIgnoreCase)
            && !entry.Kind.Equals("password", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException("credentialRef n'est pas de type password.");

        return UnprotectDpapiLocalMachine(entry.PasswordDpapi);
    }

    /// <summary>
    /// Projects entries without PasswordDpapi, so callers can list credentials without any
    /// decryption.
    /// </summary>
    public static IReadOnlyList<ProxyCredentialMetadata> LoadMetadata(string? path = null)
        => LoadEntries(path)
            .Select(c => new ProxyCredentialMetadata(c.Ref, c.Kind, c.UserName, c.Domain))
            .ToArray();

    public static void UpsertWindowsPassword(string credentialRef, string userName, string? domain, string password, string? path = null)
    {
        credentialRef = ValidateCredentialRef(credentialRef);
        userName = ValidateUserName(userName);
        domain = ValidateDomain(domain);
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("password requis.", nameof(password));

        path ??= GetDefaultPath();
        // A missing file starts an empty list, but an existing file is fully revalidated, so one
        // malformed entry makes the upsert throw.
        var entries = File.Exists(path) ? LoadEntries(path).ToList() : [];
        var encryptedPassword = ProtectDpapiLocalMachine(password);
        var entry = new Entry(credentialRef, "windows-password", userName, domain, encryptedPassword);
        // Matching ignores case, so upserting "Proxy1" replaces an existing "proxy1" in its
        // position and stores the new spelling.
        var index = entries.FindIndex(c => c.Ref.Equals(credentialRef, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) entries[index] = entry;
        else entries.Add(entry);

        WriteEntries(entries, path);
    }

    public static bool Delete(string credentialRef, string? path = null)
    {
        credentialRef = ValidateCredentialRef(credentialRef);
        path ??= GetDefaultPath();
        // Returns false both when the file is absent and when no entry matches; in either case
        // nothing is written.
        if (!File.Exists(path)) return false;

        var entries = LoadEntries(path).ToList();
        var removed = entries.RemoveAll(c => c.Ref.Equals(credentialRef, StringComparison.OrdinalIgnoreCase));
        if (removed == 0) return false;
        WriteEntries(entries, path);
        return true;
    }

    public static string ProtectDpapiLocalMachine(string secret)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI LocalMachine est disponible uniquement sur Windows.");

        var plain = Encoding.UTF8.GetBytes(secret);
        // LocalMachine scope with no entropy lets any process on this machine unprotect the blob,
        // while the blob cannot be decrypted on another machine.
        var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);
        try
        {
            return Convert.ToBase64String(protectedBytes);
        }
        finally
        {
            // Both buffers are zeroed once the base64 string exists; the caller's secret string
            // itself is not cleared.
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private static string UnprotectDpapiLocalMachine(string protectedBase64)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI LocalMachine est disponible uniquement sur Windows.");

        // ParseEntry has already checked that this decodes, so FormatException is not expected for
        // loaded entries.
        var protectedBytes = Convert.FromBase64String(protectedBase64);
        var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        try
        {
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private static IReadOnlyList<Entry> LoadEntries(string? path)
    {
        path ??= GetDefaultPath();
        if (!File.Exists(path))
            throw new FileNotFoundException("proxy_credentials_config_missing", path);

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // A file without a "credentials" array yields an empty list instead of an error.
        if (!doc.RootElement.TryGetProperty("credentials", out var credentials) || credentials.ValueKind != JsonValueKind.Array)
            return [];

        var entries = new List<Entry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in credentials.EnumerateArray())
        {
            // Non-object array items are skipped silently rather than rejected.
            if (item.ValueKind != JsonValueKind.Object) continue;
            // Checked before parsing, so an entry carrying a plaintext field fails even when it is
            // otherwise valid.
            RejectPlaintextSecretFields(item);
            var entry = ParseEntry(item);
            // The set ignores case, so entries "a" and "A" together make the whole load throw.
            if (!seen.Add(entry.Ref))
                throw new InvalidOperationException($"credentialRef duplique dans proxy-credentials.json: '{entry.Ref}'.");
            entries.Add(entry);
        }
        return entries;
    }

    private static void WriteEntries(IReadOnlyList<Entry> entries, string path)
    {
        // Resolving to a full path gives a directory name even for a relative path such as
        // "creds.json".
        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // The temporary file sits in the same directory, for example ".proxy-credentials.json.<32
        // hex digits>.tmp", so the move stays on one volume.
        var tempPath = Path.Combine(
            string.IsNullOrEmpty(directory) ? "." : directory,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");

        var json = JsonSerializer.Serialize(new VaultFile(entries), VaultJson.Default.VaultFile);
        try
        {
            // Written as UTF-8 without a byte-order mark, followed by a trailing newline.
            File.WriteAllText(tempPath, json + Environment.NewLine, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tempPath, target, overwrite: true);
        }
        catch
        {
            // Removes the partial temporary file, then rethrows so the caller sees the original
            // failure; the target is left as it was.
            TryDeleteTempFile(tempPath);
            throw;
        }
    }

    private static Entry ParseEntry(JsonElement item)
    {
        var reference = RequiredToken(item, "ref", CredentialRefRe);
        // Kind is only checked for shape here; which kinds are allowed is decided by the Resolve
        // methods.
        var kind = RequiredToken(item, "kind", DomainRe);
        var username = RequiredToken(item, "username", UserNameRe);
        var domain = OptionalToken(item, "domain", DomainRe);
        var passwordDpapi = RequiredString(item, "passwordDpapi");
        // Only the base64 shape is checked at load time; decryption happens when a secret is
        // resolved.
        try { _ = Convert.FromBase64String(passwordDpapi); }
        catch (FormatException ex) { throw new ArgumentException("passwordDpapi invalide dans proxy-credentials.json.", ex); }

        return new Entry(reference, kind, username, domain, passwordDpapi);
    }

    private static void RejectPlaintextSecretFields(JsonElement item)
    {
        foreach (var key in new[] { "password", "plainPassword", "passwordBase64", "secret", "token" })
        {
            // A key that is present but explicitly null is tolerated.
            if (item.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null)
                throw new InvalidOperationException($"{key} interdit dans proxy-credentials.json.");
        }
    }

    private static string RequiredToken(JsonElement item, string key, Regex regex)
    {
        // The value is trimmed before matching, so surrounding spaces in the file are accepted and
        // dropped.
        var value = RequiredString(item, key).Trim();
        if (!regex.IsMatch(value)) throw new ArgumentException($"{key} invalide dans proxy-credentials.json.");
        return value;
    }

    private static string ValidateCredentialRef(string credentialRef)
    {
        credentialRef = credentialRef.Trim();
        if (!CredentialRefRe.IsMatch(credentialRef)) throw new ArgumentException("credentialRef invalide.", nameof(credentialRef));
        return credentialRef;
    }

    private static string ValidateUserName(string userName)
    {
        userName = userName.Trim();
        if (!UserNameRe.IsMatch(userName)) throw new ArgumentException("username invalide.", nameof(userName));
        return userName;
    }

    private static string? ValidateDomain(string? domain)
    {
        domain = domain?.Trim();
        // An empty or whitespace domain becomes null, which is what gets stored.
        if (string.IsNullOrWhiteSpace(domain)) return null;
        if (!DomainRe.IsMatch(domain)) throw new ArgumentException("domain invalide.", nameof(domain));
        return domain;
    }

    private static string? OptionalToken(JsonElement item, string key, Regex regex)
    {
        // An absent or null property means no value, but any non-string type such as a number
        // throws.
        if (!item.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"{key} doit etre une chaine dans proxy-credentials.json.");

        var token = value.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(token)) return null;
        if (!regex.IsMatch(token)) throw new ArgumentException($"{key} invalide dans proxy-credentials.json.");
        return token;
    }

    private static string RequiredString(JsonElement item, string key)
    {
        if (!item.TryGetProperty(key, out var value) || value.ValueKind != JsonValueKind.String)
            throw new ArgumentException($"{key} requis dans proxy-credentials.json.");
        var text = value.GetString();
        // Whitespace-only text is rejected, but accepted text is returned untrimmed.
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException($"{key} requis dans proxy-credentials.json.");
        return text;
    }

    private static void TryDeleteTempFile(string tempPath)
    {
        try
        {
            // Errors are swallowed so they cannot replace the exception being rethrown by
            // WriteEntries.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Serializes to the same {"credentials": [...]} shape that LoadEntries reads.
    /// </summary>
    private sealed record VaultFile(
        [property: JsonPropertyName("credentials")] IReadOnlyList<Entry> Credentials);

    /// <summary>
    /// The JSON names match the keys ParseEntry reads, so written files load back; a null Domain is
    /// written as null, which OptionalToken treats as absent.
    /// </summary>
    private sealed record Entry(
        [property: JsonPropertyName("ref")] string Ref,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("username")] string UserName,
        [property: JsonPropertyName("domain")] string? Domain,
        [property: JsonPropertyName("passwordDpapi")] string PasswordDpapi);

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(VaultFile))]
    private partial class VaultJson : JsonSerializerContext
    {
    }
}
