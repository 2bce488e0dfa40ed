using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenveTor.Management.Cim;
using RenveTor.Plugin.Abstractions;

namespace RenveTor.Agent;

/// <summary>
/// Outils répondus par l'agent lui-même : ceux des topics live panels (SubscriptionManager),
/// mesurés sur cette machine. Les résultats sont des JsonObject (sérialisables via AgentJsonContext).
/// </summary>
public sealed class BuiltinTools
{
    private static readonly TimeSpan CpuSampleWindow = TimeSpan.FromMilliseconds(500);

    public static IReadOnlySet<string> ToolNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "system_health", "system", "cpu", "memory", "disk", "network", "processes", "process", "services", "service"
    };

    /// <summary>null pour un nom inconnu ; une mesure qui échoue (ex. WMI hors Windows) rend ok:false.</summary>
    public async Task<ToolResult?> ExecuteAsync(string toolName, JsonElement @params)
    {
        if (!ToolNames.Contains(toolName)) return null;
        try
        {
            JsonObject result = toolName.ToLowerInvariant() switch
            {
                "cpu" => await CpuAsync().ConfigureAwait(false),
                "memory" => Memory(),
                "disk" => Disk(),
                "network" => Network(),
                "processes" or "process" => Processes(),
                "services" or "service" => await Task.Run(Services).ConfigureAwait(false),
                _ => await SystemHealthAsync().ConfigureAwait(false),
            };
            return new ToolResult(true, result, null);
        }
        catch (Exception ex)
        {
            return new ToolResult(false, null, ex.Message);
        }
    }

    private static async Task<JsonObject> SystemHealthAsync() => new()
    {
        ["hostname"] = Environment.MachineName,
        ["os"] = RuntimeInformation.OSDescription,
        ["uptimeSeconds"] = Environment.TickCount64 / 1000,
        ["processCount"] = Process.GetProcesses().Length,
        ["cpu"] = await CpuAsync().ConfigureAwait(false),
        ["memory"] = Memory(),
        ["disk"] = Disk(),
    };

    /// <summary>Charge CPU = temps processeur de tous les process sur la fenêtre d'échantillonnage.</summary>
    private static async Task<JsonObject> CpuAsync()
    {
        var before = TotalProcessorTime();
        var clock = Stopwatch.StartNew();
        await Task.Delay(CpuSampleWindow).ConfigureAwait(false);
        var busy = TotalProcessorTime() - before;
        var percent = busy.TotalMilliseconds / (clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
        return new JsonObject
        {
            ["usagePercent"] = Math.Round(Math.Clamp(percent, 0, 100), 1),
            ["logicalProcessors"] = Environment.ProcessorCount,
        };
    }

    private static TimeSpan TotalProcessorTime()
    {
        var total = TimeSpan.Zero;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                // Process inaccessible ou terminé entre-temps : ignoré.
                try { total += p.TotalProcessorTime; } catch { }
            }
        }
        return total;
    }

    private static JsonObject Memory()
    {
        // La charge mémoire machine est relevée à chaque GC : un GC gen0 la rafraîchit.
        GC.Collect(0);
        var info = GC.GetGCMemoryInfo();
        return new JsonObject
        {
            ["totalBytes"] = info.TotalAvailableMemoryBytes,
            ["usedBytes"] = info.MemoryLoadBytes,
            ["usedPercent"] = info.TotalAvailableMemoryBytes > 0 ? Math.Round(100.0 * info.MemoryLoadBytes / info.TotalAvailableMemoryBytes, 1) : 0,
        };
    }

    private static JsonObject Disk()
    {
        var drives = new JsonArray();
        foreach (var d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            drives.Add(new JsonObject
            {
                ["name"] = d.Name,
                ["format"] = d.DriveFormat,
                ["totalBytes"] = d.TotalSize,
                ["freeBytes"] = d.AvailableFreeSpace,
            });
        }
        return new JsonObject { ["drives"] = drives };
    }

    private static JsonObject Network()
    {
        var interfaces = new JsonArray();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            var stats = nic.GetIPStatistics();
            interfaces.Add(new JsonObject
            {
                ["name"] = nic.Name,
                ["type"] = nic.NetworkInterfaceType.ToString(),
                ["status"] = nic.OperationalStatus.ToString(),
                ["bytesSent"] = stats.BytesSent,
                ["bytesReceived"] = stats.BytesReceived,
            });
        }
        return new JsonObject { ["interfaces"] = interfaces };
    }

    private static JsonObject Processes()
    {
        var rows = new List<(long Memory, JsonObject Row)>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    rows.Add((p.WorkingSet64, new JsonObject
                    {
                        ["pid"] = p.Id,
                        ["name"] = p.ProcessName,
                        ["memoryBytes"] = p.WorkingSet64,
                    }));
                }
                catch { }
            }
        }
        var processes = new JsonArray();
        foreach (var (_, row) in rows.OrderByDescending(r => r.Memory)) processes.Add(row);
        return new JsonObject { ["count"] = processes.Count, ["processes"] = processes };
    }

    /// <summary>Services Windows via WMI (Win32_Service) ; ailleurs l'appel échoue et l'outil rend ok:false.</summary>
    private static JsonObject Services()
    {
        using var cim = CimClient.Local(CimNamespaces.CimV2);
        using var rows = cim.Query("SELECT Name, DisplayName, State, StartMode FROM Win32_Service");
        var services = new JsonArray();
        foreach (var row in rows)
        {
            services.Add(new JsonObject
            {
                ["name"] = row.GetString("Name"),
                ["displayName"] = row.GetString("DisplayName"),
                ["state"] = row.GetString("State"),
                ["startMode"] = row.GetString("StartMode"),
            });
        }
        return new JsonObject { ["count"] = services.Count, ["items"] = services };
    }
}
