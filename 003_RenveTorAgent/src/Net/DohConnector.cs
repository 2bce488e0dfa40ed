using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RenveTor.Shared;

namespace RenveTor.Net;

/// <summary>
/// Handlers HTTP/WebSocket de l'agent. Avec RWS_DOH_ENABLED, le nom d'hôte du relais est résolu
/// par DNS-over-HTTPS (format JSON, <c>?name=&amp;type=A</c>) auprès des résolveurs de
/// RWS_DOH_RESOLVERS, dans l'ordre ; sans réponse d'aucun, la connexion échoue.
/// </summary>
internal static class DohConnector
{
    public static SocketsHttpHandler CreateHandler()
    {
        var handler = new SocketsHttpHandler();
        if (!WindowsRuntimeSettings.GetBool("Host", "RWS_DOH_ENABLED", false, "DohEnabled")) return handler;
        var resolvers = (WindowsRuntimeSettings.GetString("Host", "RWS_DOH_RESOLVERS", "DohResolvers") ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (resolvers.Length == 0) return handler;

        handler.ConnectCallback = async (context, ct) =>
        {
            var host = context.DnsEndPoint.Host;
            var addresses = IPAddress.TryParse(host, out var literal)
                ? new[] { literal }
                : await ResolveAsync(host, resolvers, ct).ConfigureAwait(false);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        };
        return handler;
    }

    internal static async Task<IPAddress[]> ResolveAsync(string host, IReadOnlyList<string> resolvers, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        foreach (var resolver in resolvers)
        {
            try
            {
                var url = resolver + (resolver.Contains('?') ? "&" : "?") + "name=" + Uri.EscapeDataString(host) + "&type=A";
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Accept.ParseAdd("application/dns-json");
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) continue;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var found = new List<IPAddress>();
                if (doc.RootElement.TryGetProperty("Answer", out var answers) && answers.ValueKind == JsonValueKind.Array)
                {
                    foreach (var answer in answers.EnumerateArray())
                    {
                        // Type 1 = enregistrement A ; les CNAME intermédiaires sont sautés.
                        if (answer.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.Number && t.GetInt32() == 1
                            && answer.TryGetProperty("data", out var data) && IPAddress.TryParse(data.GetString(), out var address))
                            found.Add(address);
                    }
                }
                if (found.Count > 0) return found.ToArray();
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                RenveTor.Agent.Logger.Instance.Warn($"[doh] résolveur {resolver} en échec pour {host} : {ex.Message}");
            }
        }
        throw new HttpRequestException($"doh_resolution_failed: {host}");
    }
}
