using System.Collections.Concurrent;
using System.Diagnostics;

namespace RenveTor.Tests;

/// <summary>A stand-in program of stubs/ run from its build output, its standard output read by line.</summary>
internal sealed class StandInProcess : IDisposable
{
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();

    public StandInProcess(string name, params string[] args)
    {
        var psi = new ProcessStartInfo(Exe(name)) { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    /// <summary>stubs/<paramref name="name"/> built in the configuration and framework of this test build.</summary>
    public static string Exe(string name)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "RenveTor.sln"))) root = root.Parent!;
        var build = Path.GetRelativePath(Path.Combine(root.FullName, "tests", "RenveTor.Tests"), AppContext.BaseDirectory);
        return Path.Combine(root.FullName, "stubs", name, build, name);
    }

    public void WriteLine(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Next output line containing <paramref name="text"/>, skipping the others.</summary>
    public string Expect(string text, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
            string? line = null;
            Assert.True(left > 0 && _lines.TryTake(out line, left), "no line with " + text);
            if (line!.Contains(text)) return line;
        }
    }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
    }
}
