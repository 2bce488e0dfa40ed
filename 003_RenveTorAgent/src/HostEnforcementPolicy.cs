/*
 * Builds the host access/control policy by resolving each field separately from four sources in
 * order: the HKLM policy key, the HKLM local key, a JSON cache under the common application data
 * folder, and the record's defaults. Load reads the cache once, then resolves fields through local
 * functions that try each source in turn. On other platforms only the cache and defaults are
 * consulted. Resolved values are normalized, and the two enforcement switches can then be
 * overridden by environment variables. Any exception during resolution returns plain defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace RenveTor.Agent;

/// <summary>
/// Politique runtime d'accès/contrôle de l'hôte, relue à chaque chargement. Priorité (du plus
/// prioritaire au moins prioritaire) :
/// <list type="number">
///   <item><b>GPO</b> <c>HKLM:\SOFTWARE\Policies\RenveTor\Host\</c>.</item>
///   <item><b>Registre local</b> <c>HKLM:\SOFTWARE\RenveTor\Host\</c>.</item>
///   <item><b>Cache remote</b> (<c>%ProgramData%\RenveTor\host-policy-remote.json</c>, sections
///         <c>tenantSiteClient</c> puis <c>host</c>).</item>
///   <item><b>Valeurs par défaut</b> (ci-dessous).</item>
/// </list>
/// Les variables d'environnement <c>RWS_HOST_ENFORCE_TOOL_CONSENT</c> et
/// <c>RWS_HOST_ENFORCE_ACCESS_GATES</c> priment sur ces sources pour les deux interrupteurs d'enforcement.
/// </summary>
internal sealed record HostEnforcementPolicy
{
    /// <summary>
    /// The policy key is consulted before the local key, and both are opened under HKLM only.
    /// </summary>
    private const string GpoKey = @"SOFTWARE\Policies\RenveTor\Host";
    private const string LocalKey = @"SOFTWARE\RenveTor\Host";

    public string ViewConsentMode { get; init; } = "never";
    public string ControlConsentMode { get; init; } = "never";
    /// <summary>
    /// The default of 60 already lies inside the 5..600 range that Load clamps this value to.
    /// </summary>
    public int ConsentTimeoutSeconds { get; init; } = 60;
    public string ConsentTimeoutAction { get; init; } = "deny";
    public bool AllowPrivacyScreen { get; init; } = true;
    public bool PrivacyScreenRequiresConsent { get; init; } = true;
    public bool AllowLocalInputBlock { get; init; } = true;
    public bool LocalInputBlockRequiresPrivacyScreen { get; init; } = true;
    /// <summary>
    /// Load raises any resolved value below 1 to 1, so 0 or -5 become 1, and it sets no upper
    /// bound.
    /// </summary>
    public int PowerHoldMaxMinutes { get; init; } = 120;

    public bool EnforceToolConsent { get; init; } = false;
    public bool AutoApproveDestructiveTools { get; init; } = false;
    /// <summary>
    /// Load always replaces this with a set parsed from the resolved CSV, so an absent value gives
    /// an empty, case-insensitive set.
    /// </summary>
    public IReadOnlySet<string> DeniedCapabilities { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool EnforceAccessGates { get; init; } = false;

    /// <summary>
    /// Projette la politique d'accès/contrôle dans un tuple : les sept premiers champs, puis
    /// (LocalInputBlockRequiresPrivacyScreen, PowerHoldMaxMinutes) en tuple imbriqué.
    /// </summary>
    public (string ViewConsentMode, string ControlConsentMode, int ConsentTimeoutSeconds,
            string ConsentTimeoutAction, bool AllowPrivacyScreen, bool PrivacyScreenRequiresConsent, bool AllowLocalInputBlock,
            (bool LocalInputBlockRequiresPrivacyScreen, int PowerHoldMaxMinutes))
        AsAccessTuple()
    {
        // The last two fields sit in an inner tuple that has no element name, so callers reach
        // them as Item8 or by deconstruction.
        return (ViewConsentMode, ControlConsentMode, ConsentTimeoutSeconds, ConsentTimeoutAction,
            AllowPrivacyScreen, PrivacyScreenRequiresConsent, AllowLocalInputBlock,
            (LocalInputBlockRequiresPrivacyScreen, PowerHoldMaxMinutes));
    }

    /// <summary>
    /// Each call builds a fresh record from the property initializers, including a new empty
    /// DeniedCapabilities set.
    /// </summary>
    public static HostEnforcementPolicy Defaults() => new();

    /// <summary>
    /// GPO (HKLM\SOFTWARE\Policies\...) > HKLM\SOFTWARE\RenveTor\... (Windows seulement) > cache
    /// remote (<c>%ProgramData%\RenveTor\host-policy-remote.json</c>) >
    /// <see cref="Defaults"/> pour le champ absent. HKCU volontairement ignoré.
    /// </summary>
    public static HostEnforcementPolicy Load()
    {
        try
        {
            // The cache is read once and shared by both branches, and its own read failures
            // already come back as an empty dictionary.
            var d = Defaults(); var remote = ReadRemoteCache();
            // Without a registry, each field comes from the cache or else from the default, with
            // the same normalization as the Windows branch.
            if (!OperatingSystem.IsWindows())
            {
                // For example, a cached ConsentTimeoutSeconds of 1000 becomes 600, and a value of
                // 2 becomes 5.
                return d with
                {
                    ViewConsentMode = (StrR(remote,"ViewConsentMode") ?? d.ViewConsentMode).ToLowerInvariant(),
                    ControlConsentMode = (StrR(remote,"ControlConsentMode") ?? d.ControlConsentMode).ToLowerInvariant(),
                    ConsentTimeoutSeconds = Math.Clamp(IntR(remote,"ConsentTimeoutSeconds") ?? d.ConsentTimeoutSeconds,5,600),
                    ConsentTimeoutAction = (StrR(remote,"ConsentTimeoutAction") ?? d.ConsentTimeoutAction).ToLowerInvariant(),
                    AllowPrivacyScreen = BoolR(remote,"AllowPrivacyScreen") ?? d.AllowPrivacyScreen,
                    PrivacyScreenRequiresConsent = BoolR(remote,"PrivacyScreenRequiresConsent") ?? d.PrivacyScreenRequiresConsent,
                    AllowLocalInputBlock = BoolR(remote,"AllowLocalInputBlock") ?? d.AllowLocalInputBlock,
                    LocalInputBlockRequiresPrivacyScreen = BoolR(remote,"LocalInputBlockRequiresPrivacyScreen") ?? d.LocalInputBlockRequiresPrivacyScreen,
                    PowerHoldMaxMinutes = Math.Max(1,IntR(remote,"PowerHoldMaxMinutes") ?? d.PowerHoldMaxMinutes),
                    EnforceToolConsent = BoolEnvOr("RWS_HOST_ENFORCE_TOOL_CONSENT", BoolR(remote,"EnforceToolConsent") ?? d.EnforceToolConsent),
                    AutoApproveDestructiveTools = BoolR(remote,"AutoApproveDestructiveTools") ?? d.AutoApproveDestructiveTools,
                    DeniedCapabilities = ParseCaps(StrR(remote,"DeniedCapabilities")),
                    EnforceAccessGates = BoolEnvOr("RWS_HOST_ENFORCE_ACCESS_GATES", BoolR(remote,"EnforceAccessGates") ?? d.EnforceAccessGates)
                };
            }
            // OpenSubKey returns null for a missing key, and the Reg helpers treat a null key as
            // having no value, so lookups fall through to the next source.
            using var gpo = Registry.LocalMachine.OpenSubKey(GpoKey);
            using var local = Registry.LocalMachine.OpenSubKey(LocalKey);
            // The local functions run while this expression is evaluated, before the using
            // declarations dispose the keys. Each field is resolved on its own, so the policy key
            // can set one field while the cache sets another.
            return d with
            {
                ViewConsentMode = (S("ViewConsentMode") ?? d.ViewConsentMode).ToLowerInvariant(),
                ControlConsentMode = (S("ControlConsentMode") ?? d.ControlConsentMode).ToLowerInvariant(),
                ConsentTimeoutSeconds = Math.Clamp(I("ConsentTimeoutSeconds") ?? d.ConsentTimeoutSeconds, 5, 600),
                ConsentTimeoutAction = (S("ConsentTimeoutAction") ?? d.ConsentTimeoutAction).ToLowerInvariant(),
                AllowPrivacyScreen = B("AllowPrivacyScreen") ?? d.AllowPrivacyScreen,
                PrivacyScreenRequiresConsent = B("PrivacyScreenRequiresConsent") ?? d.PrivacyScreenRequiresConsent,
                AllowLocalInputBlock = B("AllowLocalInputBlock") ?? d.AllowLocalInputBlock,
                LocalInputBlockRequiresPrivacyScreen = B("LocalInputBlockRequiresPrivacyScreen") ?? d.LocalInputBlockRequiresPrivacyScreen,
                PowerHoldMaxMinutes = Math.Max(1, I("PowerHoldMaxMinutes") ?? d.PowerHoldMaxMinutes),
                EnforceToolConsent = BoolEnvOr("RWS_HOST_ENFORCE_TOOL_CONSENT", B("EnforceToolConsent") ?? d.EnforceToolConsent),
                AutoApproveDestructiveTools = B("AutoApproveDestructiveTools") ?? d.AutoApproveDestructiveTools,
                DeniedCapabilities = ParseCaps(S("DeniedCapabilities")),
                EnforceAccessGates = BoolEnvOr("RWS_HOST_ENFORCE_ACCESS_GATES", B("EnforceAccessGates") ?? d.EnforceAccessGates)
            };
            // A value that a helper cannot convert becomes null and falls through to the next
            // source. RegStr turns any registry value into text, so a DWORD 1 is read as "1".
            string? S(string n) => RegStr(gpo, n) ?? RegStr(local, n) ?? StrR(remote, n);
            bool? B(string n) => RegBool(gpo, n) ?? RegBool(local, n) ?? BoolR(remote, n);
            int? I(string n) => RegInt(gpo, n) ?? RegInt(local, n) ?? IntR(remote, n);
        }
        catch (Exception ex)
        {
            // The result built so far is discarded, so the environment overrides are not applied
            // on this path either.
            Logger.Instance.Warn($"[policy] HostEnforcementPolicy.Load échoué : {ex.Message} — defaults.");
            return Defaults();
        }
    }

    /// <summary>
    /// Liste CSV → ensemble insensible à la casse de noms de capability-tool. Les noms inconnus de
    /// cet agent sont conservés quand même.
    /// </summary>
    private static IReadOnlySet<string> ParseCaps(string? csv)
    {
        // The ordinal ignore-case comparer makes "Shell" and "shell" collapse into one entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(csv)) return set;
        // For example, " a, ,B ,a" gives {"a","B"}: entries are trimmed, empty ones are dropped,
        // and the duplicate is ignored by Add.
        foreach (var item in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            set.Add(item);
        return set;
    }

    // Surcharge explicite par variable d'environnement PAR-DESSUS la politique : absente ou vide →
    // fallback ; sinon vrai seulement pour "1", "true" ou "yes".
    private static bool BoolEnvOr(string envName, bool fallback)
    {
        // The variable is read again on every Load, so a change takes effect at the next load.
        var raw = Environment.GetEnvironmentVariable(envName);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        // Any other non-blank value, such as "0", "on" or "false", yields false instead of the
        // fallback, so setting the variable always overrides the policy.
        return raw.Equals("1", StringComparison.Ordinal)
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    // ── Cache remote ─────
    // clé PascalCase (ex. "AllowPrivacyScreen") -> objet natif System.Text.Json (bool/string/nombre).
    private static Dictionary<string, object?> ReadRemoteCache()
    {
        // Lookups are case-insensitive, so "allowPrivacyScreen" and "AllowPrivacyScreen" address
        // the same entry.
        var remote = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var path = Path.Combine(folder, "RenveTor", "host-policy-remote.json");
            // A missing file is treated as normal: it returns an empty dictionary and logs no
            // warning.
            if (!File.Exists(path)) return remote;
            using var stream = File.OpenRead(path);
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;
            // Any root other than an object, such as an array, contributes nothing.
            if (root.ValueKind != JsonValueKind.Object) return remote;
            // tenantSiteClient is merged first and host second, so a key present in both takes the
            // host value.
            MergeRemoteObject(root, "tenantSiteClient", remote);
            MergeRemoteObject(root, "host", remote);
        }
        catch (Exception ex)
        {
            // The dictionary is returned as it stood when the exception occurred, and the registry
            // and defaults still apply.
            Logger.Instance.Warn($"[policy] lecture host-policy-remote.json échouée : {ex.Message}");
        }
        return remote;
    }

    private static void MergeRemoteObject(JsonElement root, string prop, Dictionary<string, object?> dest)
    {
        // A section that is missing or not an object is skipped without a warning.
        if (!root.TryGetProperty(prop, out var obj) || obj.ValueKind != JsonValueKind.Object) return;
        foreach (var p in obj.EnumerateObject())
        {
            // NameEquals compares exactly, so these four names are skipped only in this casing;
            // "Source" would still be stored.
            if (p.NameEquals("source") || p.NameEquals("readAt") || p.NameEquals("trace")
                || p.NameEquals("precedence")) continue;
            var key = NormalizeKey(p.Name);
            // Integral numbers are stored as long and others as double. Nulls, arrays and objects
            // map to null.
            object? val = p.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => p.Value.TryGetInt64(out var l) ? (object)l : (p.Value.TryGetDouble(out var dbl) ? dbl : null),
                JsonValueKind.String => p.Value.GetString(),
                _ => null
            };
            // Only non-null values are written, so a null in host does not erase a value taken
            // from tenantSiteClient.
            if (val != null) dest[key] = val;
        }
    }

    private static string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return key;
        // Only the first character changes: "enforceAccessGates" becomes "EnforceAccessGates".
        return char.ToUpperInvariant(key[0]) + key[1..];
    }

    /// <summary>
    /// Any stored type is converted through ToString: true becomes "True", which Load lowercases
    /// for the mode fields, and 5 becomes "5".
    /// </summary>
    private static string? StrR(Dictionary<string, object?> d, string key)
        => d.TryGetValue(key, out var v) && v != null ? v.ToString() : null;

    private static bool? BoolR(Dictionary<string, object?> d, string key)
    {
        // A number is true when it is nonzero. A string is true only for "true" in any casing or
        // "1"; any other string, such as "yes", gives false rather than null, so the lookup does
        // not fall through to the defaults.
        if (!d.TryGetValue(key, out var v) || v == null) return null;
        return v switch
        {
            bool b => b,
            long l => l != 0,
            int i => i != 0,
            double db => db != 0,
            string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("1", StringComparison.Ordinal),
            _ => null
        };
    }

    private static int? IntR(Dictionary<string, object?> d, string key)
    {
        // A long is clamped to the int range, and a double is truncated toward zero, so 90.9
        // becomes 90.
        if (!d.TryGetValue(key, out var v) || v == null) return null;
        return v switch
        {
            int i => i,
            long l => (int)Math.Clamp(l, int.MinValue, int.MaxValue),
            double dbl => (int)dbl,
            string s when int.TryParse(s, out var x) => x,
            _ => null
        };
    }

    // ── Lectures registre typées (null si valeur absente/invalide) ───
    private static string? RegStr(RegistryKey? key, string name)
        => key?.GetValue(name)?.ToString();

    /// <summary>
    /// A registry DWORD arrives as int and a QWORD as long. Strings are tried as "True"/"false"
    /// first, then as integers, and other strings give null so the next source is consulted.
    /// </summary>
    private static bool? RegBool(RegistryKey? key, string name)
    {
        if (key == null) return null;
        var raw = key.GetValue(name);
        return raw switch
        {
            bool b => b,
            int i => i != 0,
            long l => l != 0,
            string s when bool.TryParse(s, out var b) => b,
            string s when int.TryParse(s, out var i) => i != 0,
            _ => null
        };
    }

    /// <summary>
    /// An unparsable string such as "abc" or an unsupported value type gives null, so the local key
    /// or the cache is tried next.
    /// </summary>
    private static int? RegInt(RegistryKey? key, string name)
    {
        if (key == null) return null;
        var raw = key.GetValue(name);
        return raw switch
        {
            int i => i,
            long l => (int)Math.Clamp(l, int.MinValue, int.MaxValue),
            string s when int.TryParse(s, out var i) => i,
            _ => null
        };
    }
}
