/*
 * Holds the default namespace path and declares the WMI locator entry point. Its ConnectServer
 * opens a namespace and returns a raw services pointer that the caller wraps and must release.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Management.Cim;

public static class CimNamespaces
{
    /// <summary>
    /// This is a verbatim literal, so the single backslash stays as the namespace separator that
    /// ConnectServer expects.
    /// </summary>
    public const string CimV2 = @"root\cimv2";
}

/// <summary>
/// IWbemLocator: enables connection to WMI locally or remotely.
/// IID: {dc12a687-737f-11cf-884d-00aa004b2e24}
/// </summary>
[GeneratedComInterface]
[Guid("dc12a687-737f-11cf-884d-00aa004b2e24")]
internal partial interface IWbemLocator
{
    /// <summary>
    /// Connects to server.
    /// </summary>
    [PreserveSig]
    int ConnectServer(
        [MarshalAs(UnmanagedType.BStr)] string strNetworkResource,
        [MarshalAs(UnmanagedType.BStr)] string strUser,
        [MarshalAs(UnmanagedType.BStr)] string strPassword,
        [MarshalAs(UnmanagedType.BStr)] string strLocale,
        int lSecurityFlags,
        [MarshalAs(UnmanagedType.BStr)] string strAuthority,
        nint pCtx,
        out nint ppNamespace);
}
