// STAND-IN for the tray (the notification-area program of the signed-in user): not a rebuild of
// it. It connects to the agent's tray pipe (argument 1, default RenveTor.Tray; a Unix domain
// socket outside Windows), prints each JSON line the agent pushes ("<< ...") and sends each line
// typed on standard input, e.g.
//   {"type":"chat","text":"hello"}                       {"type":"status","controlMode":"auto","busy":false}
//   {"id":"support-1","result":{"approved":true}}        (answers the agent's support:request of that id)
//   {"type":"elevation:request","paths":["/tmp/x"],"reason":"why"}
//   {"type":"file:send","path":"/etc/hostname"}  {"type":"file:cancel","transferId":"..."}
//   {"type":"consent:decision","requestId":"r1","approved":true,"decidedBy":"user"}
using System.IO.Pipes;

var pipeName = args.Length > 0 ? args[0] : "RenveTor.Tray";
using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(30000);
Console.WriteLine("== connected to " + pipeName);
var writer = new StreamWriter(pipe) { AutoFlush = true };
_ = Task.Run(async () =>
{
    string? typed;
    while ((typed = await Console.In.ReadLineAsync()) != null)
        if (typed.Trim().Length > 0) await writer.WriteLineAsync(typed.Trim());
});
using var reader = new StreamReader(pipe);
string? line;
while ((line = await reader.ReadLineAsync()) != null) Console.WriteLine("<< " + line);
Console.WriteLine("== agent closed the pipe");
