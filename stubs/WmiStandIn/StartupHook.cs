// STAND-IN part: a .NET startup hook (DOTNET_STARTUP_HOOKS=<path>/WmiStandIn.dll) that registers the
// WMI stand-in before the program's Main, so that a program that does not call Register itself,
// such as the agent, reaches it through its own CIM calls. The native ole32/oleaut32 stand-ins are
// then found through the library path (LD_LIBRARY_PATH=<path>).
internal static class StartupHook
{
    public static void Initialize() => RenveTor.Stubs.Wmi.WmiStandIn.Register();
}
