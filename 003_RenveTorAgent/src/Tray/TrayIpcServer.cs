// TEMPORARY SKELETON (issue 6): replaced by the real server.
namespace RenveTor.Agent.Tray;
internal sealed class TrayIpcServer
{
    public void PushChat(string from, string label, string text) { }
    public void PushElevationRequested(string reason, string label) { }
}
