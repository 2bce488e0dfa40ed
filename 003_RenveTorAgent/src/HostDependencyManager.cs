// TEMPORARY SKELETON (issue 7): replaced by the real manager.
namespace RenveTor.Agent;
internal sealed class HostDependencyManager
{
    public Task<HostDependencyReport> BuildReportAsync(bool helperReady, bool h264, bool h265, bool av1)
        => Task.FromResult(new HostDependencyReport("", Environment.UserName, false, false, Array.Empty<HostDisplayAdapter>(), Array.Empty<HostDependencyItem>()));
    public Task<HostDependencyReport> PrepareDownloadsAsync(HostDependencyReport report) => Task.FromResult(report);
}
