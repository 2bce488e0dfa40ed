/*
 * Resolves named settings from three registry layers in a fixed order (machine policy key, machine
 * local key, current-user local key) and then the process environment, with the first non-blank
 * value winning. The typed getters parse that resolved string and return the caller's fallback
 * when nothing is set or parsing fails. A migration routine walks a fixed table of settings,
 * copies any persisted machine or user environment variable into the machine local key and then
 * deletes the variables. Registry reads, writes and environment deletions catch their own
 * exceptions, so a failure shows up as an absent value, a false result or a zero count rather than
 * a throw.
 */
using System.Globalization;
using Microsoft.Win32;

namespace RenveTor.Shared;

internal static class WindowsRuntimeSettings
{
    /// <summary>
    /// Read first by GetString. The code here only reads this key and never writes it; migration
    /// writes under LocalRoot alone.
    /// </summary>
    private const string PoliciesRoot = @"SOFTWARE\Policies\RenveTor";
    private const string LocalRoot = @"SOFTWARE\RenveTor";

    /// <summary>
    /// Each layer is tried in turn with ?? and the first non-null value wins. ReadRegistryValue
    /// returns null for a missing key or value, a blank string or any error, so a blank registry
    /// entry falls through to the next layer instead of hiding it. The environment variable is read
    /// from the process environment only, not from the persisted machine or user targets.
    /// </summary>
    public static string? GetString(string scope, string envName, string? valueName = null)
    {
        // Without an explicit name the registry name is derived, so "RWS_VIDEO_FPS" becomes
        // "VideoFps". Callers whose stored name differs, such as the migration table's
        // "DefaultFps", must pass valueName or they will miss migrated values.
        valueName ??= EnvNameToRegistryName(envName);

        return ReadRegistryValue(Registry.LocalMachine, $@"{PoliciesRoot}\{scope}", valueName)
            ?? ReadRegistryValue(Registry.LocalMachine, $@"{LocalRoot}\{scope}", valueName)
            ?? ReadRegistryValue(Registry.CurrentUser, $@"{LocalRoot}\{scope}", valueName)
            ?? Clean(Environment.GetEnvironmentVariable(envName));
    }

    /// <summary>
    /// The fallback is used only when every layer is empty. A call with exactly three string
    /// arguments binds to the overload above under C# overload rules, so its third argument is
    /// taken as valueName; pass the fallback by name or add a fourth argument.
    /// </summary>
    public static string GetString(string scope, string envName, string fallback, string? valueName = null)
        => GetString(scope, envName, valueName) ?? fallback;

    /// <summary>
    /// The raw string is already trimmed, and NumberStyles.Integer accepts an optional sign. A
    /// parsed value is clamped, so "0" with min 1 yields 1. Text that is not an integer or lies
    /// outside int range, such as "3000000000", returns fallback unclamped. Math.Clamp throws if
    /// min exceeds max.
    /// </summary>
    public static int GetInt(string scope, string envName, int fallback, int min = int.MinValue, int max = int.MaxValue, string? valueName = null)
    {
        var raw = GetString(scope, envName, valueName);
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;
    }

    /// <summary>
    /// Same rules as GetInt over the long range: parsed values are clamped to [min, max], and
    /// unparsable or overflowing text returns fallback as given.
    /// </summary>
    public static long GetLong(string scope, string envName, long fallback, long min = long.MinValue, long max = long.MaxValue, string? valueName = null)
    {
        var raw = GetString(scope, envName, valueName);
        return long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;
    }

    /// <summary>
    /// Only the listed words map to a boolean. Anything else, such as "2" or "y", returns fallback
    /// rather than true or false.
    /// </summary>
    public static bool GetBool(string scope, string envName, bool fallback, string? valueName = null)
    {
        var raw = GetString(scope, envName, valueName);
        if (string.IsNullOrWhiteSpace(raw))
            return fallback;

        raw = raw.Trim();
        // Digits are compared exactly, so "01" matches neither list and yields the fallback. Words
        // are matched ignoring case.
        if (raw == "1"
            || raw.Equals("true", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("on", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("enabled", StringComparison.OrdinalIgnoreCase))
            return true;

        if (raw == "0"
            || raw.Equals("false", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("no", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("off", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("disabled", StringComparison.OrdinalIgnoreCase))
            return false;

        return fallback;
    }

    /// <summary>
    /// Presence is all that counts: a stored "0" or "false" still makes this true.
    /// </summary>
    public static bool IsSet(string scope, string envName, string? valueName = null)
        => !string.IsNullOrWhiteSpace(GetString(scope, envName, valueName));

    /// <summary>
    /// Migrated counts registry writes made. Cleared counts persisted variables deleted, up to two
    /// per setting (machine and user). Failed counts settings whose registry write failed; their
    /// variables are left in place.
    /// </summary>
    public sealed record MigrationResult(int Migrated, int Cleared, int Failed);

    /// <summary>
    /// ValueName is stored explicitly rather than derived, because some names differ from what
    /// EnvNameToRegistryName would give, e.g. RWS_VIDEO_FPS maps to "DefaultFps" instead of
    /// "VideoFps".
    /// </summary>
    private readonly record struct SettingSpec(string Scope, string EnvName, string ValueName);

    /// <summary>
    /// Only variables listed here are moved by MigratePersistedEnvironmentToRegistry; any other
    /// persisted variable stays in the environment.
    /// </summary>
    private static readonly SettingSpec[] MigratableSettings =
    [
        new("Host", "RWS_RELAY_URL", "RelayUrl"),
        new("Host", "RWS_RELAY_URL_OVERRIDE", "RelayUrlOverride"),
        new("Host", "RWS_DISABLE_OVERRIDE", "DisableOverride"),
        new("Host", "RWS_INSTALL_TOKEN", "InstallToken"),
        new("Host", "RWS_DOH_ENABLED", "DohEnabled"),
        new("Host", "RWS_DOH_RESOLVERS", "DohResolvers"),

        new("Agent", "RWS_AGENT_RELAY_URL", "AgentRelayUrl"),
        new("Updater", "RWS_HOST_EXE_PATH", "HostExePath"),
        new("Updater", "RWS_UPDATER_EXE_PATH", "UpdaterExePath"),
        new("Updater", "RWS_HOST_SERVICE_NAME", "HostServiceName"),
        new("Updater", "RWS_UPDATER_SERVICE_NAME", "UpdaterServiceName"),
        new("Updater", "RWS_UPDATE_CHECK_INTERVAL_MS", "UpdateCheckIntervalMs"),
        new("Updater", "RWS_UPDATE_INITIAL_DELAY_MS", "UpdateInitialDelayMs"),
        new("Updater", "RWS_ALLOW_DOWNGRADE", "AllowDowngrade"),
        new("Updater", "RWS_HEALTH_DRIFT_CHECK_MS", "HealthDriftCheckMs"),
        new("Updater", "RWS_HEALTH_MAX_MEM_MB", "HealthMaxMemMb"),
        new("Updater", "RWS_HEALTH_HEARTBEAT_STALE_MS", "HealthHeartbeatStaleMs"),
        new("Updater", "RWS_HEALTH_CHECK_INTERVAL_MS", "HealthCheckIntervalMs"),
        new("Updater", "RWS_SELFRESTART_COOLDOWN_MS", "SelfRestartCooldownMs"),
        new("Updater", "RWS_SELFRESTART_MAX_ATTEMPTS", "SelfRestartMaxAttempts"),

        new("Agent", "RWS_PLUGINS_DIR", "PluginsDir"),
        new("Agent", "RWS_VIDEOHOST_ENABLED", "VideoHostEnabled"),
        new("Agent", "RWS_PLUGIN_OWN_HELPER", "PluginOwnHelper"),
        new("Agent", "RWS_AOT_PLUGINS", "AotPlugins"),
        new("Agent", "RWS_PLUGINHOST_CLIENT_TIMEOUT_MS", "PluginHostClientTimeoutMs"),
        new("Agent", "RWS_PLUGIN_IDLE_TTL_MIN", "PluginIdleTtlMin"),
        new("Agent", "RWS_PLUGIN_EAGER_LOAD", "PluginEagerLoad"),
        new("Agent", "RWS_PLUGIN_NO_LAZY", "PluginNoLazy"),
        new("Agent", "RWS_PLUGINS_CPU_CAP", "PluginsCpuCap"),
        new("Agent", "RWS_TOOL_TIMEOUT_MS", "ToolTimeoutMs"),
        new("Agent", "RWS_PS_SYSTEM_TIMEOUT_MS", "PsSystemTimeoutMs"),
        new("Agent", "RWS_PS_SYSTEM_MAX_OUTPUT_BYTES", "PsSystemMaxOutputBytes"),
        new("Agent", "RWS_WS_READ_STALL_MS", "WsReadStallMs"),
        new("Agent", "RWS_WS_BINARY_QUEUE_CAPACITY", "WsBinaryQueueCapacity"),
        new("Agent", "RWS_MUX_AGENT_CSHARP", "MuxAgentCSharp"),
        new("Agent", "RWS_MUX_ENABLED", "MuxEnabled"),
        new("Agent", "RWS_MUX_CONTROL_QUEUE_CAPACITY", "MuxControlQueueCapacity"),
        new("Agent", "RWS_MUX_RELIABLE_QUEUE_CAPACITY", "MuxReliableQueueCapacity"),
        new("Agent", "RWS_MUX_BULK_QUEUE_CAPACITY", "MuxBulkQueueCapacity"),
        new("Agent", "RWS_LOGON_KEYBOARD_ENABLE", "LogonKeyboardEnable"),
        new("Agent", "RWS_RELAY_CERT_SHA256", "RelayCertSha256"),
        new("Agent", "RWS_PUBLIC_CA_HINTS", "PublicCaHints"),
        new("Agent", "RWS_TLS_INSPECTION_DETECT", "TlsInspectionDetect"),
        new("Agent", "RWS_AGENT_DISPATCH_STALL_MS", "AgentDispatchStallMs"),
        new("Agent", "RWS_AGENT_WS_REATTACH_MS", "AgentWsReattachMs"),
        new("Agent", "RWS_AGENT_WS_REATTACH_HARD_MS", "AgentWsReattachHardMs"),
        new("Agent", "RWS_FILE_DOWNLOAD_DIR", "FileDownloadDir"),
        new("Agent", "RWS_FILE_MAX_BYTES", "FileMaxBytes"),
        new("Agent", "RWS_FILE_EXT_ALLOWLIST", "FileExtAllowlist"),

        new("Helper", "RENVETOR_VERBOSE", "Verbose"),
        new("Helper", "RENVETOR_HELPER_MEM_LIMIT_MB", "HelperMemLimitMb"),
        new("Helper", "RWS_HELPER_MAX_PS_SESSIONS", "HelperMaxPsSessions"),
        new("Helper", "RWS_PS_MAX_OUTPUT_CHARS", "PsMaxOutputChars"),
        new("Agent", "RWS_DATA_DIR", "DataDir"),

        new("Video", "RWS_GPU_PATH", "GpuPath"),
        new("Video", "RWS_CAPTURE_BACKEND", "CaptureBackend"),
        new("Video", "RWS_CAPTURE_GPU_ONLY", "CaptureGpuOnly"),
        new("Video", "RWS_LIBYUV", "LibYuv"),
        new("Video", "RWS_LIBYUV_DLL", "LibYuvDll"),
        new("Video", "RWS_LIBYUV_FILTER", "LibYuvFilter"),
        new("Video", "RWS_VIDEO_FPS", "DefaultFps"),
        new("Video", "RWS_VIDEO_MAX_WIDTH", "DefaultMaxWidth"),
        new("Video", "RWS_VIDEO_BITRATE_KBPS", "DefaultBitrateKbps"),
        new("Video", "RWS_VIDEO_CODEC", "DefaultCodec"),
        new("Video", "RWS_VIDEO_MODE", "DefaultMode"),
        new("Video", "RWS_CPU_VIDEO_ADAPTIVE", "CpuVideoAdaptive"),
        new("Video", "RWS_CPU_VIDEO_MAX_FPS", "CpuVideoMaxFps"),
        new("Video", "RWS_CPU_VIDEO_MAX_WIDTH", "CpuVideoMaxWidth"),
        new("Video", "RWS_CPU_VIDEO_MAX_BITRATE", "CpuVideoMaxBitrate"),
        new("Video", "RWS_CPU_CAPTURE_BACKEND", "CpuCaptureBackend"),
        new("Video", "RWS_DXGI_STATIC_KEEPALIVE_FPS", "DxgiStaticKeepaliveFps"),
        new("Video", "RWS_VIDEO_DIRTY_RECTS", "VideoDirtyRects"),
        new("Video", "RWS_VIDEO_STATIC_SKIP", "VideoStaticSkip"),
        new("Video", "RWS_POC_STATIC_SKIP", "PocStaticSkip"),
        new("Video", "RWS_POC_FRAMEPOOL", "FramePoolDepth"),
        new("Video", "RWS_VIDEO_INTRA_REFRESH", "VideoIntraRefresh"),
        new("Video", "RWS_VIDEO_MAX_QP", "VideoMaxQp"),
        new("Video", "RWS_VIDEO_QUALITY_VS_SPEED", "VideoQualityVsSpeed"),
        new("Video", "RWS_VIDEO_444", "Video444"),
        new("Video", "RWS_VIDEO_GLYPH_CACHE", "VideoGlyphCache"),
        new("Video", "RWS_VIDEO_GLYPH_CACHE_ENTRIES", "GlyphCacheEntries"),
        new("Video", "RWS_VIDEO_MIXED_MODE", "VideoMixedMode"),
        new("Video", "RWS_VIDEO_MIXED_BUDGET_MS", "MixedModeFrameBudgetMs"),
        new("Video", "RWS_VIDEO_MIXED_TILE_BUDGET", "MixedModeTileBudget"),
        new("Video", "RWS_VIDEO_COLOR_709FULL", "VideoColor709Full"),
        new("Video", "RWS_VIDEO_CODEC_POLICY", "VideoCodecPolicy"),
        new("Video", "RWS_WEBRTC_VIDEO_CODEC", "WebRtcVideoCodec"),
        new("Video", "RWS_WEBRTC_LOG_LEVEL", "WebRtcLogLevel"),
        new("Video", "RWS_BRIDGE_TRACE_NALU_LOG", "BridgeTraceNaluLog"),
        new("Video", "RWS_E2E_ENCRYPTION", "E2eEncryption"),
        new("Video", "RWS_VIDEO_CONTROL_DEBOUNCE_MS", "VideoControlDebounceMs"),
        new("Video", "RWS_VIDEO_TAKEOVER_DEBOUNCE_MS", "VideoTakeoverDebounceMs"),
        new("Video", "RWS_LIVE_PANEL_MIN_INTERVAL_MS", "LivePanelMinIntervalMs"),

        new("Video", "RWS_VDD_DEFAULT_RESOLUTION", "VddDefaultResolution"),
        new("Video", "RWS_VDD_CAPTURE_FPS", "VddCaptureFps"),
        new("Video", "RWS_VDD_CAPTURE_BITRATE_KBPS", "VddCaptureBitrateKbps"),
        new("Video", "RWS_VDD_CAPTURE_MODE", "VddCaptureMode"),
        new("Host", "RWS_VDD_PLATFORM", "VddPlatform"),
        new("Host", "RWS_VDD_POWERSHELL", "VddPowerShell"),
        new("Host", "RWS_VDD_PROVIDER_ROOT", "VddProviderRoot"),
        new("Host", "RWS_VDD_STATUS_TIMEOUT_MS", "VddStatusTimeoutMs"),
        new("Host", "RWS_VDD_PREPARE_TIMEOUT_MS", "VddPrepareTimeoutMs"),
        new("Host", "RWS_VDD_ENABLE_TIMEOUT_MS", "VddEnableTimeoutMs"),
        new("Host", "RWS_VDD_INSTALL_TIMEOUT_MS", "VddInstallTimeoutMs"),
        new("Host", "RWS_VDD_UNINSTALL_TIMEOUT_MS", "VddUninstallTimeoutMs"),
        new("Host", "RWS_VDD_CONFIGURE_TIMEOUT_MS", "VddConfigureTimeoutMs"),
        new("Host", "RWS_VDD_ACTION_TIMEOUT_MS", "VddActionTimeoutMs"),
        new("Host", "RWS_VDD_ACCEPT_PILOT_RISK", "VddAcceptPilotRisk"),
        new("Host", "RWS_VDD_ALLOW_WITHOUT_RENVETOR_POLICY", "VddAllowWithoutRenveTorPolicy"),
        new("Host", "RWS_VDD_ALLOW_NON_MICROSOFT_LAB", "VddAllowNonMicrosoftLab"),
        new("Host", "RWS_VDD_ALLOW_ARM64_LAB", "VddAllowArm64Lab"),
        new("Host", "RWS_VDD_PREPARE_WRITE_LOCAL_POLICY", "VddPrepareWriteLocalPolicy"),

        new("Plugins", "RWS_AD_REQUIRE_LDAPS", "AdRequireLdaps"),
        new("Plugins", "RWS_CHOCO_MAX_STDOUT_BYTES", "ChocoMaxStdoutBytes"),
        new("Plugins", "RWS_CHOCO_MAX_STDERR_BYTES", "ChocoMaxStderrBytes"),
        new("Plugins", "RWS_CHOCO_LIST_TIMEOUT_MS", "ChocoListTimeoutMs"),
        new("Plugins", "RWS_CHOCO_TIMEOUT_MS", "ChocoTimeoutMs"),
        new("Plugins", "RWS_DOCKER_TIMEOUT_MS", "DockerTimeoutMs"),
        new("Plugins", "RWS_NETWORK_MAX_STDOUT_BYTES", "NetworkMaxStdoutBytes"),
        new("Plugins", "RWS_NETWORK_MAX_STDERR_BYTES", "NetworkMaxStderrBytes"),
        new("Plugins", "RWS_HANDLES_TIMEOUT_MS", "HandlesTimeoutMs"),
        new("Plugins", "RWS_HANDLES_MAX_STDOUT_BYTES", "HandlesMaxStdoutBytes"),
        new("Plugins", "RWS_HANDLES_MAX_STDERR_BYTES", "HandlesMaxStderrBytes"),
        new("Plugins", "RWS_REGISTRY_MAX_VALUE_BYTES", "RegistryMaxValueBytes"),
        new("Plugins", "RWS_SSH_DEFAULT_TIMEOUT_MS", "SshDefaultTimeoutMs"),
        new("Plugins", "RWS_SSH_MAX_TIMEOUT_MS", "SshMaxTimeoutMs"),
        new("Plugins", "RWS_SSH_MAX_CONCURRENT_PER_TARGET", "SshMaxConcurrentPerTarget"),
        new("Plugins", "RWS_SSH_QUEUE_TIMEOUT_MS", "SshQueueTimeoutMs"),
        new("Plugins", "RWS_LANBROWSER_ALLOWLIST", "LanBrowserAllowlist"),
        new("Plugins", "RWS_LANBROWSER_BLOCKLIST", "LanBrowserBlocklist"),
        new("Plugins", "RWS_LANBROWSER_ALLOWED_PORTS", "LanBrowserAllowedPorts"),
        new("Plugins", "RWS_LANBROWSER_ALLOW_PRIVATE", "LanBrowserAllowPrivate"),
        new("Plugins", "RWS_LANBROWSER_ALLOW_INTERNET", "LanBrowserAllowInternet"),
        new("Plugins", "RWS_LANBROWSER_ALLOW_ALL_PORTS", "LanBrowserAllowAllPorts"),
        new("Plugins", "RWS_LANBROWSER_EXE", "LanBrowserExe"),
        new("Plugins", "RWS_SQL_DRIVER", "SqlDriver"),
        new("Plugins", "RWS_SQLITE_ALLOWED_ROOTS", "SqliteAllowedRoots"),
        new("Plugins", "RWS_SQL_MSSQL_ENCRYPT", "SqlMssqlEncrypt"),
        new("Plugins", "RWS_SQL_MSSQL_TRUST_SERVER_CERTIFICATE", "SqlMssqlTrustServerCertificate"),
        new("Plugins", "RWS_SQL_MAX_STDOUT_BYTES", "SqlMaxStdoutBytes"),
        new("Plugins", "RWS_SQL_MAX_STDERR_BYTES", "SqlMaxStderrBytes"),
        new("Plugins", "RWS_SQL_MAX_NATIVE_CELL_CHARS", "SqlMaxNativeCellChars"),
        new("Plugins", "RWS_SQL_MAX_CONCURRENT_PER_TARGET", "SqlMaxConcurrentPerTarget"),
        new("Plugins", "RWS_SQL_QUEUE_TIMEOUT_MS", "SqlQueueTimeoutMs"),
        new("Plugins", "RWS_SQL_TIMEOUT_MS", "SqlTimeoutMs"),
        new("Plugins", "RWS_CIM_TIMEOUT_MS", "CimTimeoutMs"),
        new("Plugins", "RWS_PROCESS_WATCH_MAX_SUBSCRIBERS", "ProcessWatchMaxSubscribers"),
        new("Plugins", "RWS_HYPERV_WATCH_MAX_SUBSCRIBERS", "HyperVWatchMaxSubscribers"),
        new("Plugins", "RWS_WSUS_MAX_CONCURRENT_PER_HOST", "WsusMaxConcurrentPerHost"),
        new("Plugins", "RWS_WSUS_QUEUE_TIMEOUT_MS", "WsusQueueTimeoutMs"),
        new("Plugins", "RWS_WINUPDATE_MAX_CONCURRENT_PER_HOST", "WinUpdateMaxConcurrentPerHost"),
        new("Plugins", "RWS_WINUPDATE_QUEUE_TIMEOUT_MS", "WinUpdateQueueTimeoutMs"),
    ];

    /// <summary>
    /// Moves persisted environment settings into HKLM\SOFTWARE\RenveTor\&lt;scope&gt;, then clears
    /// them. Running it twice is harmless: on the second run the variables are gone and each entry
    /// is skipped.
    /// </summary>
    public static MigrationResult MigratePersistedEnvironmentToRegistry()
    {
        // Off Windows nothing is read or changed and every count is zero.
        if (!OperatingSystem.IsWindows())
            return new MigrationResult(0, 0, 0);

        var migrated = 0;
        var cleared = 0;
        var failed = 0;

        foreach (var setting in MigratableSettings)
        {
            // The machine value is preferred. When both targets hold the variable, the machine
            // value is migrated and the user copy is deleted unused by the clearing steps below.
            var machineValue = Clean(Environment.GetEnvironmentVariable(setting.EnvName, EnvironmentVariableTarget.Machine));
            var value = machineValue
                ?? Clean(Environment.GetEnvironmentVariable(setting.EnvName, EnvironmentVariableTarget.User));
            // A variable that is absent or blank at both targets is skipped and nothing is cleared
            // for it.
            if (value == null)
                continue;

            // If a registry layer already holds a value, the registry is left unchanged and the
            // environment copy is still cleared. The registry value takes precedence in GetString
            // anyway, so clearing does not change the effective setting. A machine variable counts
            // only the machine layers: the migrating user's own value reaches no service or other user.
            var alreadyConfigured = HasConfiguredRegistryValue(setting, includeUser: machineValue == null);
            // The write is attempted only when no registry layer already holds the value. On
            // failure the variables stay untouched, so the persisted value is not lost.
            if (!alreadyConfigured && !TryWriteLocalRegistryValue(setting, value))
            {
                failed++;
                continue;
            }

            // Settings that were already configured are cleared but not counted as migrated.
            if (!alreadyConfigured)
                migrated++;

            // Both persisted targets are cleared whichever one supplied the value, so neither can
            // reappear later.
            cleared += ClearEnvironmentVariable(setting.EnvName, EnvironmentVariableTarget.Machine);
            cleared += ClearEnvironmentVariable(setting.EnvName, EnvironmentVariableTarget.User);
            // Drops the copy this process inherited, so GetString and IsSet here stop seeing the
            // environment value; the registry layer now supplies it.
            Environment.SetEnvironmentVariable(setting.EnvName, null, EnvironmentVariableTarget.Process);
        }

        return new MigrationResult(migrated, cleared, failed);
    }

    /// <summary>
    /// The key is opened read-only. A missing key gives a null key and a null value, which
    /// FormatRegistryValue turns into null. Any exception, such as access denied, also yields null,
    /// so that layer is treated as unset.
    /// </summary>
    private static string? ReadRegistryValue(RegistryKey root, string path, string name)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var key = root.OpenSubKey(path);
            return FormatRegistryValue(key?.GetValue(name));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// REG_DWORD and REG_QWORD arrive as int and long and are formatted with the invariant culture
    /// so GetInt and GetLong can parse them back. A REG_DWORD with the high bit set reads as
    /// negative. Multi-string values supply only their first entry. REG_EXPAND_SZ comes back
    /// already expanded because GetValue is called without options. A null input becomes an empty
    /// string in the default branch and then null.
    /// </summary>
    private static string? FormatRegistryValue(object? value) => value switch
    {
        string s => Clean(s),
        int i => i.ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        string[] list when list.Length > 0 => Clean(list[0]),
        _ => Clean(Convert.ToString(value, CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Whitespace-only input counts as unset at every layer; anything else is returned trimmed.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Strips one prefix, checking RENVETOR_ first. The rest is split on '_' and joined in Pascal
    /// case: "RENVETOR_HELPER_MEM_LIMIT_MB" becomes "HelperMemLimitMb".
    /// </summary>
    private static string EnvNameToRegistryName(string envName)
    {
        // Prefixes match ignoring case, and only the first matching one is removed, so "RWS_RWS_X"
        // keeps one "RWS_".
        var trimmed = envName;
        foreach (var prefix in new[] { "RENVETOR_", "RWS_" })
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                trimmed = trimmed[prefix.Length..];
                break;
            }
        }

        var parts = trimmed.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // A name made only of a prefix and underscores, such as "RWS_", leaves no parts and is
        // returned unchanged.
        if (parts.Length == 0)
            return envName;

        // Each part keeps an upper-case first letter with the rest lowered, so "CSHARP" becomes
        // "Csharp". Windows registry value names ignore case, so that alone does not stop a lookup
        // of "CSharp".
        return string.Concat(parts.Select(static part =>
            part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Checks the same layers as GetString but by the spec's explicit ValueName. The flags drop the
    /// policy or current-user layer, and a blank registry value does not count as configured.
    /// </summary>
    private static bool HasConfiguredRegistryValue(SettingSpec spec, bool includePolicies = true, bool includeUser = true)
    {
        return (includePolicies && ReadRegistryValue(Registry.LocalMachine, $@"{PoliciesRoot}\{spec.Scope}", spec.ValueName) != null)
            || ReadRegistryValue(Registry.LocalMachine, $@"{LocalRoot}\{spec.Scope}", spec.ValueName) != null
            || (includeUser && ReadRegistryValue(Registry.CurrentUser, $@"{LocalRoot}\{spec.Scope}", spec.ValueName) != null);
    }

    /// <summary>
    /// CreateSubKey opens the scope key or creates it with any missing parents. Writing under HKLM
    /// normally needs elevation; a lack of rights or any other error ends in false rather than a
    /// throw.
    /// </summary>
    private static bool TryWriteLocalRegistryValue(SettingSpec spec, string value)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey($@"{LocalRoot}\{spec.Scope}", writable: true);
            // A null key is treated like a failed write, so the caller counts it under Failed.
            if (key == null)
                return false;

            // A 32-bit integer written as it reads back ("42", "-5") is stored as REG_DWORD.
            // Anything else, including "007", "+5" and numbers outside the int range, is stored as
            // REG_SZ. Both forms read back the same through FormatRegistryValue.
            key.SetValue(spec.ValueName, value, IsInteger(value) ? RegistryValueKind.DWord : RegistryValueKind.String);
            // Success means the value was written and the key is closed by the using declaration.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns 1 only when the variable existed and its deletion did not throw, which keeps the
    /// Cleared count to real deletions. Machine-target deletion needs elevation; a refusal returns
    /// 0.
    /// </summary>
    private static int ClearEnvironmentVariable(string envName, EnvironmentVariableTarget target)
    {
        try
        {
            if (Environment.GetEnvironmentVariable(envName, target) == null)
                return 0;

            Environment.SetEnvironmentVariable(envName, null, target);
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Checks that the text survives a round trip, so "-0" parses to 0 but prints as "0" and is not
    /// counted as an integer, while "2147483648" fails to parse at all.
    /// </summary>
    private static bool IsInteger(string value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
           && number.ToString(CultureInfo.InvariantCulture) == value;
}
