/*
 * Reads and writes video pipeline settings kept as registry values under one subkey. GetString
 * looks a name up under LocalMachine, then CurrentUser, then an optional environment variable, and
 * GetBoundedInt and IsEnabled parse that text. ApplyFromJson writes a JSON payload's properties
 * under LocalMachine, but only for allow-listed names, and only when neither of two policy keys
 * blocks cloud settings. It reports which names were applied, ignored or failed as a JSON object.
 */
using Microsoft.Win32;

namespace RenveTor.Agent;

/// <summary>
/// Réglages poste pour le pipeline HOST, sous
/// <c>HKLM\Software\RenveTor\Video</c> (blocage possible via la clé GPO
/// <c>HKLM\Software\Policies\RenveTor\Host</c>). Lu à la volée, sans redémarrage agent.
/// </summary>
internal static class VideoRegistrySettings
{
    private const string VideoKeyPath     = @"Software\RenveTor\Video";
    private const string GpoHostKey       = @"Software\Policies\RenveTor\Host";
    private const string LocalHostKey     = @"Software\RenveTor\Host";

    /// <summary>
    /// Incoming JSON names are matched case-insensitively and written under the canonical name, so
    /// "GPUPATH" is stored as "GpuPath". Names not listed here go into "ignored".
    /// </summary>
    private static readonly Dictionary<string, string> AllowedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["gpuPath"] = "GpuPath",
        ["captureGpuOnly"] = "CaptureGpuOnly",
        ["libYuv"] = "LibYuv",
        ["libYuvDll"] = "LibYuvDll",
        ["libYuvFilter"] = "LibYuvFilter",
        ["defaultFps"] = "DefaultFps",
        ["defaultMaxWidth"] = "DefaultMaxWidth",
        ["defaultBitrateKbps"] = "DefaultBitrateKbps",
        ["defaultCodec"] = "DefaultCodec",
        ["defaultMode"] = "DefaultMode",
        ["cpuVideoMaxFps"] = "CpuVideoMaxFps",
        ["cpuVideoMaxWidth"] = "CpuVideoMaxWidth",
        ["cpuVideoMaxBitrate"] = "CpuVideoMaxBitrate",
        ["cpuCaptureBackend"] = "CpuCaptureBackend",
        ["captureBackend"] = "CaptureBackend",
        ["dxgiStaticKeepaliveFps"] = "DxgiStaticKeepaliveFps",
        ["videoDirtyRects"] = "VideoDirtyRects",
        ["videoStaticSkip"] = "VideoStaticSkip",
        ["videoIntraRefresh"] = "VideoIntraRefresh",
        ["videoMaxQp"] = "VideoMaxQp",
        ["videoQualityVsSpeed"] = "VideoQualityVsSpeed",
        ["webRtcVideoCodec"] = "WebRtcVideoCodec",
        ["webRtcLogLevel"] = "WebRtcLogLevel",
        ["videoControlDebounceMs"] = "VideoControlDebounceMs",
        ["videoTakeoverDebounceMs"] = "VideoTakeoverDebounceMs",
        ["livePanelMinIntervalMs"] = "LivePanelMinIntervalMs",
        ["vddDefaultResolution"] = "VddDefaultResolution",
        ["vddCaptureFps"] = "VddCaptureFps",
        ["vddCaptureBitrateKbps"] = "VddCaptureBitrateKbps",
        ["vddCaptureMode"] = "VddCaptureMode",
    };

    /// <summary>Valeur texte depuis HKLM puis HKCU ; sinon variable d'environnement.</summary>
    public static string? GetString(string name, string? envName = null)
    {
        // A non-blank registry value wins over the environment variable, and either result is
        // trimmed. A blank registry value falls through to the environment variable.
        var v = ReadRegistryValue(name);
        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        if (!string.IsNullOrWhiteSpace(envName))
        {
            v = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return null;
    }

    /// <summary>
    /// The fallback is returned only when neither source gives non-blank text.
    /// </summary>
    public static string GetString(string name, string? envName, string fallback)
        => GetString(name, envName) ?? fallback;

    public static int GetBoundedInt(string name, string? envName, int fallback, int min, int max)
    {
        var raw = GetString(name, envName);
        // Parsing uses the invariant culture. Missing or unparsable text gives the fallback, and a
        // parsed number is clamped: with min 1 and max 60, "120" gives 60 and "abc" gives the
        // fallback.
        if (string.IsNullOrWhiteSpace(raw) || !int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return fallback;
        return Math.Clamp(value, min, max);
    }

    public static bool IsEnabled(string name, string? envName = null, bool fallback = false)
    {
        var raw = GetString(name, envName);
        // Only the listed tokens count as true. Any other non-blank text, such as "0", "no" or
        // "off", gives false rather than the fallback, while "On" gives true.
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        raw = raw.Trim();
        return raw == "1"
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("on", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("force", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCloudSettingsDisabled()
    {
        // The policy key is checked before the local key, and a non-zero DisableCloudSettings in
        // either one blocks writes. A value that cannot be converted throws, is swallowed, and
        // counts as not blocking.
        foreach (var keyPath in new[] { GpoHostKey, LocalHostKey })
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                var v = key?.GetValue("DisableCloudSettings");
                if (v is not null && Convert.ToInt32(v) != 0) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>Applique <c>payload.settings</c> ou l'objet racine sous HKLM\Software\RenveTor\Video.</summary>
    public static System.Text.Json.Nodes.JsonObject ApplyFromJson(System.Text.Json.JsonElement payload)
    {
        // Nothing is written in this case; the result carries a "blocked" reason and empty arrays.
        if (IsCloudSettingsDisabled())
            return new System.Text.Json.Nodes.JsonObject
            {
                ["ok"] = false,
                ["blocked"] = "cloud_settings_disabled",
                ["applied"] = new System.Text.Json.Nodes.JsonArray(),
                ["ignored"] = new System.Text.Json.Nodes.JsonArray(),
                ["errors"] = new System.Text.Json.Nodes.JsonArray(),
            };

        // {"settings":{"defaultFps":30}} and {"defaultFps":30} both write DefaultFps. A non-object
        // "settings" property makes the root itself the settings object.
        var settings = payload.ValueKind == System.Text.Json.JsonValueKind.Object
            && payload.TryGetProperty("settings", out var nested)
            && nested.ValueKind == System.Text.Json.JsonValueKind.Object
            ? nested
            : payload;

        var applied = new System.Text.Json.Nodes.JsonArray();
        var ignored = new System.Text.Json.Nodes.JsonArray();
        var errors  = new System.Text.Json.Nodes.JsonArray();

        // This is reached when the root is an array, a string or another non-object value.
        if (settings.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            AddJsonString(errors, "settings_not_object");
            return new System.Text.Json.Nodes.JsonObject
            {
                ["ok"] = false,
                ["applied"] = applied,
                ["ignored"] = ignored,
                ["errors"] = errors,
            };
        }

        foreach (var prop in settings.EnumerateObject())
        {
            // These control fields are skipped without being listed in "ignored".
            if (prop.NameEquals("reload") || prop.NameEquals("settings")) continue;
            if (!AllowedNames.TryGetValue(prop.Name, out var canonical))
            {
                AddJsonString(ignored, prop.Name);
                continue;
            }
            try
            {
                // Each property is written on its own, so earlier writes stay in place after a
                // later failure. Any failure makes "ok" false.
                SetRegistryValue(canonical, prop.Value);
                AddJsonString(applied, canonical);
            }
            catch (Exception ex)
            {
                AddJsonString(errors, prop.Name + ": " + ex.Message);
            }
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["ok"] = errors.Count == 0,
            ["applied"] = applied,
            ["ignored"] = ignored,
            ["errors"] = errors,
        };
    }

    private static void AddJsonString(System.Text.Json.Nodes.JsonArray array, string value)
    {
        System.Text.Json.Nodes.JsonNode? node = System.Text.Json.Nodes.JsonValue.Create(value);
        array.Add(node);
    }

    private static void SetRegistryValue(string name, System.Text.Json.JsonElement value)
    {
        // CreateSubKey creates the key if it is absent. Any exception here, such as missing write
        // access, reaches ApplyFromJson's per-property catch.
        using var key = Registry.LocalMachine.CreateSubKey(VideoKeyPath, writable: true)
            ?? throw new InvalidOperationException("registry_key_unavailable");
        // True and false become DWORD 1 and 0, and a number that fits in an Int32 becomes a DWORD.
        // Other numbers, such as 2.5 or 5000000000, are stored as their raw JSON text. Null
        // deletes the value, and objects and arrays are stored as raw JSON text.
        switch (value.ValueKind)
        {
            case System.Text.Json.JsonValueKind.True:
                key.SetValue(name, 1, RegistryValueKind.DWord);
                break;
            case System.Text.Json.JsonValueKind.False:
                key.SetValue(name, 0, RegistryValueKind.DWord);
                break;
            case System.Text.Json.JsonValueKind.Number:
                if (value.TryGetInt32(out var i32))
                    key.SetValue(name, i32, RegistryValueKind.DWord);
                else
                    key.SetValue(name, value.GetRawText(), RegistryValueKind.String);
                break;
            case System.Text.Json.JsonValueKind.String:
                var text = value.GetString() ?? "";
                // Only GpuPath and LibYuvDll get the path check.
                if (IsPathSensitive(name) && !IsAllowedPathValue(text))
                    throw new InvalidOperationException("rejected_unsafe_path_value");
                key.SetValue(name, text, RegistryValueKind.String);
                break;
            case System.Text.Json.JsonValueKind.Null:
                try { key.DeleteValue(name, throwOnMissingValue: false); } catch { }
                break;
            default:
                key.SetValue(name, value.GetRawText(), RegistryValueKind.String);
                break;
        }
    }

    private static bool IsPathSensitive(string name)
        => name.Equals("LibYuvDll", StringComparison.OrdinalIgnoreCase)
        || name.Equals("GpuPath", StringComparison.OrdinalIgnoreCase);

    /// <summary>Refuse les chemins UNC et les chemins non absolus (sauf auto / 0/1).</summary>
    private static bool IsAllowedPathValue(string raw)
    {
        var t = raw.Trim();
        if (t.Length == 0) return true;
        // Empty text, toggle words and text without '/', '\\' or ':' pass. A path passes only when
        // it is fully qualified and not UNC: "C:\x\y.dll" passes, while "\\h\s\y.dll" and
        // "lib\y.dll" fail.
        if (t.Equals("0", StringComparison.OrdinalIgnoreCase)
            || t.Equals("1", StringComparison.OrdinalIgnoreCase)
            || t.Equals("auto", StringComparison.OrdinalIgnoreCase)
            || t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || t.Equals("false", StringComparison.OrdinalIgnoreCase)
            || t.Equals("on", StringComparison.OrdinalIgnoreCase)
            || t.Equals("off", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.StartsWith(@"\\", StringComparison.Ordinal) || t.StartsWith("//", StringComparison.Ordinal))
            return false;
        // A colon alone marks the text as a path, so "C:" goes to the check below and fails
        // because it is not fully qualified.
        var looksLikePath = t.IndexOfAny(new[] { '/', '\\' }) >= 0 || t.Contains(':');
        if (!looksLikePath)
            return true;
        try
        {
            return Path.IsPathFullyQualified(t)
                && !t.StartsWith(@"\\", StringComparison.Ordinal)
                && !t.StartsWith("//", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static string? ReadRegistryValue(string name)
        => ReadRegistryValue(Registry.LocalMachine, name) is { } machine && !string.IsNullOrWhiteSpace(machine)
            ? machine
            : ReadRegistryValue(Registry.CurrentUser, name);

    private static string? ReadRegistryValue(RegistryKey root, string name)
    {
        try
        {
            using var key = root.OpenSubKey(VideoKeyPath, false);
            var v = key?.GetValue(name);
            // DWORD and QWORD values are rendered as invariant-culture text, and a multi-string
            // gives its first element. An empty multi-string and other value types reach the final
            // Convert.ToString branch. Access errors return null, so the lookup moves on to the
            // next source.
            return v switch
            {
                null => null,
                string s => s,
                int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
                string[] arr when arr.Length > 0 => arr[0],
                _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
            };
        }
        catch { return null; }
    }
}
