// TEMPORARY SKELETON (issue 7): replaced by the real manager.
namespace RenveTor.Agent.Shadow;
internal sealed class ShadowServerManager : IDisposable
{
    public bool Stop(string shadowId) => false;
    public void Dispose() { }
}
