using System.Security.Principal;
using RenveTor.Management.Cim;
using RenveTor.Shared;

namespace RenveTor.Agent;

/// <summary>
/// Rapport agent:dependencies de cet hôte : compte de l'agent, cartes graphiques (WMI
/// Win32_VideoController), Helper de capture et codecs vidéo sondés par le routeur.
/// PrepareDownloadsAsync télécharge dans le dossier de l'agent les éléments absents qui portent
/// une URL.
/// </summary>
internal sealed class HostDependencyManager
{
    private readonly Logger _log = Logger.Instance;

    public Task<HostDependencyReport> BuildReportAsync(bool helperReady, bool h264, bool h265, bool av1) => Task.Run(() =>
    {
        var helperPath = WindowsRuntimeSettings.GetString("Agent", "RWS_HELPER_EXE_PATH", "HelperExePath");
        HostDependencyItem[] items =
        [
            new("helper", "Helper de capture", helperReady ? "ready" : File.Exists(helperPath) ? "installed" : "missing",
                Required: true, RequiresAdmin: true, SystemInstallable: true,
                Reason: "capture d'écran, entrée et presse-papiers", LocalPath: helperPath),
            Codec("h264", "H.264", h264, required: true),
            Codec("h265", "H.265 (HEVC)", h265, required: false),
            Codec("av1", "AV1", av1, required: false),
        ];
        return new HostDependencyReport(DownloadDirectory(), $@"{Environment.UserDomainName}\{Environment.UserName}",
            Environment.IsPrivilegedProcess, IsLocalSystem(), DisplayAdapters(), items);
    });

    public async Task<HostDependencyReport> PrepareDownloadsAsync(HostDependencyReport report)
    {
        Directory.CreateDirectory(report.DownloadDirectory);
        var items = new HostDependencyItem[report.Items.Length];
        for (var i = 0; i < items.Length; i++)
            items[i] = await DownloadAsync(report.DownloadDirectory, report.Items[i]).ConfigureAwait(false);
        return report with { Items = items };
    }

    private static HostDependencyItem Codec(string codec, string label, bool available, bool required) =>
        new("codec-" + codec, "Codec " + label, available ? "ready" : "missing",
            Required: required, RequiresAdmin: false, SystemInstallable: false,
            Reason: $"encodage vidéo {label} (Media Foundation)", Codec: codec);

    private async Task<HostDependencyItem> DownloadAsync(string directory, HostDependencyItem item)
    {
        if (item.State == "ready" || string.IsNullOrEmpty(item.DownloadUrl)) return item;
        try
        {
            var path = Path.Combine(directory, Path.GetFileName(new Uri(item.DownloadUrl).LocalPath));
            // Un fichier déjà téléchargé est repris tel quel.
            if (!File.Exists(path))
            {
                using var http = new HttpClient();
                var bytes = await http.GetByteArrayAsync(item.DownloadUrl).ConfigureAwait(false);
                await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            }
            return item with { State = "downloaded", LocalPath = path };
        }
        catch (Exception ex)
        {
            _log.Warn($"[deps] téléchargement {item.Id} échoué : {ex.Message}");
            return item with { Error = ex.Message };
        }
    }

    /// <summary>Même dossier de données que l'agent (RWS_DATA_DIR, sinon CommonApplicationData\RenveTor).</summary>
    private static string DownloadDirectory()
    {
        var dataDir = WindowsRuntimeSettings.GetString("Agent", "RWS_DATA_DIR", "DataDir")?.Trim();
        if (string.IsNullOrWhiteSpace(dataDir))
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveTor");
        return Path.Combine(dataDir, "downloads");
    }

    private static bool IsLocalSystem()
    {
        // WindowsIdentity n'existe que sous Windows : ailleurs l'agent n'est pas LocalSystem.
        try { using var identity = WindowsIdentity.GetCurrent(); return identity.IsSystem; }
        catch (PlatformNotSupportedException) { return false; }
    }

    private HostDisplayAdapter[] DisplayAdapters()
    {
        try
        {
            using var cim = CimClient.Local(CimNamespaces.CimV2);
            using var rows = cim.Query("SELECT Name, AdapterCompatibility, DriverVersion FROM Win32_VideoController");
            return rows.Select(r => new HostDisplayAdapter(r.GetString("Name"), r.GetString("AdapterCompatibility"), r.GetString("DriverVersion"))).ToArray();
        }
        catch (Exception ex)
        {
            _log.Warn($"[deps] cartes graphiques illisibles (WMI) : {ex.Message}");
            return [];
        }
    }
}
