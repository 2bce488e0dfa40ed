namespace RenveTor.Management.Cim;

/// <summary>
///     Outcome of one child process launch made with WinRM credentials.
/// </summary>
public sealed record ProxyCredentialProcessResult(int ExitCode, string Stdout, string Stderr, int StdoutBytes,
    int StderrBytes, bool StdoutTruncated, bool StderrTruncated, bool TimedOut, long DurationMs, int ProcessId,
    bool Elevated)
{
    /// <summary>True when either captured output stream was truncated.</summary>
    public bool Truncated => StdoutTruncated || StderrTruncated;
}
