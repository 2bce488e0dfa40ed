// STAND-IN for renvetor-rds-client.exe, the RDP client that RdsLoopbackManager starts to open a new
// Remote Desktop session on this host. It speaks no RDP: it reads the credentials JSON line on
// standard input, opens a TCP connection to --addr, reports {"event":"connected"} on standard
// output, and {"event":"disconnected"} when the server closes the connection. Failures are reported
// as {"event":"error","error":"..."}.
using System.Net.Sockets;
using System.Text.Json;

var addr = "";
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--addr") addr = args[i + 1];

void Report(object evt) => Console.WriteLine(JsonSerializer.Serialize(evt));

string? user = null, password = null;
try
{
    using var creds = JsonDocument.Parse(Console.ReadLine() ?? "");
    user = creds.RootElement.GetProperty("user").GetString();
    password = creds.RootElement.GetProperty("password").GetString();
}
catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
{
    Report(new { @event = "error", error = "credentials_invalid" });
    return 1;
}

var colon = addr.LastIndexOf(':');
using var tcp = new TcpClient();
try
{
    await tcp.ConnectAsync(addr[..Math.Max(colon, 0)], int.Parse(addr[(colon + 1)..]));
}
catch (Exception ex) when (ex is SocketException or FormatException or ArgumentException)
{
    Report(new { @event = "error", error = "connect_failed: " + ex.Message });
    return 1;
}
Report(new { @event = "connected" });
Console.Error.WriteLine($"connected to {addr} as {user}");

var buffer = new byte[4096];
try { while (await tcp.GetStream().ReadAsync(buffer) > 0) { } } catch (IOException) { }
Report(new { @event = "disconnected" });
return 0;
