/*
 * Declares the ole32 and oleaut32 entry points a WMI client needs through source-generated
 * P/Invoke, along with a few helpers built on them. CreateInstance runs EnsureComInit, which joins
 * the calling thread to the multithreaded apartment, before every CoCreateInstance. CreateInstance
 * and Wrap both turn raw IUnknown pointers into managed interfaces through one shared
 * StrategyBasedComWrappers, then release the raw reference and leave the wrapper holding its own.
 * EnsureComSecurity makes the process-wide security call at most once. Check turns negative
 * HRESULTs into COMException and lets success codes through.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Management.Cim;

/// <summary>
/// Interopérabilité COM bas niveau pour WMI/CIM, sans dépendre de System.Management :
/// initialisation COM et sécurité, création d'instances COM, accès aux VARIANT, BSTR et safearrays.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class WmiInterop
{
    /// <summary>
    /// Restricts activation to servers loaded in-process.
    /// </summary>
    internal const int CLSCTX_INPROC_SERVER = 0x1;

    /// <summary>
    /// These are WMI call flags and status codes. The status codes are positive, so Check treats
    /// them as success.
    /// </summary>
    internal const int WBEM_FLAG_RETURN_IMMEDIATELY = 0x00000010;
    internal const int WBEM_FLAG_FORWARD_ONLY = 0x00000020;
    internal const int WBEM_FLAG_NONSYSTEM_ONLY = 0x00000040;
    internal const int WBEM_INFINITE = -1;
    internal const int WBEM_S_NO_ERROR = 0;
    internal const int WBEM_S_FALSE = 0x00040003;
    internal const int WBEM_S_TIMEDOUT = 0x00040004;
    internal const int WBEM_S_NO_MORE_DATA = 0x00040005;

    /// <summary>
    /// Arguments for CoInitializeSecurity and CoSetProxyBlanket: Windows NTLM authentication,
    /// packet privacy (encrypted traffic) and impersonation. RPC_E_TOO_LATE is the code returned
    /// when process security is already set.
    /// </summary>
    internal const int RPC_C_AUTHN_WINNT = 10;
    internal const int RPC_C_AUTHZ_NONE = 0;
    internal const int RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
    internal const int RPC_C_IMP_LEVEL_IMPERSONATE = 3;
    internal const uint EOAC_NONE = 0;
    internal const int RPC_E_TOO_LATE = unchecked((int)0x80010119);

    internal const int COINIT_MULTITHREADED = 0x0;
    internal const int RPC_E_CHANGED_MODE = unchecked((int)0x80010106);
    internal const int S_FALSE = 1;

    // IID/CLSID.
    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
    internal static readonly Guid CLSID_WbemLocator = new Guid("4590f811-1d3a-11d0-891f-00aa004b2e24");

    /// <summary>
    /// A single shared instance, so wrapping the same COM identity twice returns the cached
    /// wrapper, whether it came through CreateInstance or Wrap.
    /// </summary>
    internal static readonly StrategyBasedComWrappers ComWrappers = new StrategyBasedComWrappers();

    [LibraryImport("ole32.dll")]
    internal static partial int CoInitializeEx(nint pvReserved, int dwCoInit);

    [LibraryImport("ole32.dll")]
    internal static partial int CoInitializeSecurity(
        nint pSecDesc,
        int cAuthSvc,
        nint asAuthSvc,
        nint pReserved1,
        int dwAuthnLevel,
        int dwImpLevel,
        nint pAuthList,
        uint dwCapabilities,
        nint pReserved3);

    [LibraryImport("ole32.dll")]
    internal static partial int CoSetProxyBlanket(
        nint pProxy,
        int dwAuthnSvc,
        int dwAuthzSvc,
        nint pServerPrincName,
        int dwAuthnLevel,
        int dwImpLevel,
        nint pAuthInfo,
        uint dwCapabilities);

    [LibraryImport("ole32.dll")]
    internal static partial int CoCreateInstance(
        in Guid rclsid,
        nint pUnkOuter,
        int dwClsContext,
        in Guid riid,
        out nint ppv);

    [LibraryImport("oleaut32.dll")]
    internal static partial int VariantClear(ref VARIANT pvarg);

    [LibraryImport("oleaut32.dll", StringMarshalling = StringMarshalling.Utf16)]
    internal static partial nint SysAllocString(string s);

    [LibraryImport("oleaut32.dll")]
    internal static partial void SysFreeString(nint bstr);

    [LibraryImport("oleaut32.dll")]
    internal static partial int SafeArrayGetDim(nint psa);

    [LibraryImport("oleaut32.dll")]
    internal static partial int SafeArrayDestroy(nint psa);

    [LibraryImport("oleaut32.dll")]
    internal static partial int SafeArrayGetLBound(nint psa, uint nDim, out int plLbound);

    [LibraryImport("oleaut32.dll")]
    internal static partial int SafeArrayGetUBound(nint psa, uint nDim, out int plUbound);

    /// <summary>
    /// The single index is passed by reference, which covers one-dimensional arrays only. pv must
    /// point to storage of the element's size. BSTR and interface elements come back as copies or
    /// added references that the caller must free.
    /// </summary>
    [LibraryImport("oleaut32.dll")]
    internal static partial int SafeArrayGetElement(nint psa, in int rgIndices, nint pv);

    [LibraryImport("oleaut32.dll")]
    internal static partial ushort SafeArrayGetVartype(nint psa, out ushort pvt);

    internal static void EnsureComInit()
    {
        // S_FALSE, returned when the thread is already initialized, is positive and passes.
        // RPC_E_CHANGED_MODE means the thread already sits in a single-threaded apartment; it is
        // tolerated, so work continues in that apartment.
        int hr = CoInitializeEx(nint.Zero, COINIT_MULTITHREADED);
        if (hr < 0 && hr != RPC_E_CHANGED_MODE)
        {
            throw new System.Runtime.InteropServices.COMException($"CoInitializeEx échec 0x{hr:X8}.", hr);
        }
    }

    internal static TInterface CreateInstance<TInterface>(in Guid clsid)
        where TInterface : class
    {
        EnsureComInit();
        // Only IUnknown is requested, and the cast to TInterface happens on the managed wrapper. A
        // success code that returns a null pointer also counts as failure.
        int hr = CoCreateInstance(in clsid, nint.Zero, CLSCTX_INPROC_SERVER, in IID_IUnknown, out nint pUnk);
        if (hr < 0 || pUnk == nint.Zero)
        {
            throw new System.InvalidOperationException($"CoCreateInstance échec 0x{hr:X8} pour {clsid}.");
        }

        try
        {
            return (TInterface)ComWrappers.GetOrCreateObjectForComInstance(pUnk, CreateObjectFlags.None);
        }
        finally
        {
            // The wrapper holds its own reference, so this one is released even when the cast
            // throws.
            _ = Marshal.Release(pUnk);
        }
    }

    /// <summary>
    /// Enveloppe un pointeur IUnknown brut dans l'interface .NET donnée puis libère la référence reçue (le wrapper détient la sienne).
    /// </summary>
    internal static TInterface? Wrap<TInterface>(nint pUnk)
        where TInterface : class
    {
        // Wrap takes ownership of pUnk: once it returns, the caller's reference is gone, whether
        // the cast succeeded or threw. A zero pointer returns null without any release.
        if (pUnk == nint.Zero) { return null; }
        try
        {
            return (TInterface)ComWrappers.GetOrCreateObjectForComInstance(pUnk, CreateObjectFlags.None);
        }
        finally
        {
            _ = Marshal.Release(pUnk);
        }
    }

    internal static void Check(int hr, string what)
    {
        // Only the sign bit matters, so S_FALSE or WBEM_S_NO_MORE_DATA return normally.
        if (hr < 0)
        {
            throw new System.Runtime.InteropServices.COMException($"{what} a échoué (hr=0x{hr:X8}).", hr);
        }
    }

    /// <summary>
    /// Holds 0 until the first EnsureComSecurity call and 1 afterwards.
    /// </summary>
    private static int s_securityInit;

    /// <summary>
    /// Initialise la sécurité COM du process (une seule fois) ; le résultat est ignoré.
    /// </summary>
    internal static void EnsureComSecurity()
    {
        // The flag is set before the call. Concurrent and later callers therefore return
        // immediately, and a failed attempt is never retried.
        if (System.Threading.Interlocked.CompareExchange(ref s_securityInit, 1, 0) != 0) { return; }
        try
        {
            // Passing -1 lets COM choose the authentication services. The result is discarded, so
            // RPC_E_TOO_LATE in a process whose security is already set has no effect here.
            _ = CoInitializeSecurity(nint.Zero, -1, nint.Zero, nint.Zero,
                RPC_C_AUTHN_LEVEL_PKT_PRIVACY, RPC_C_IMP_LEVEL_IMPERSONATE, nint.Zero, EOAC_NONE, nint.Zero);
        }
        catch
        {
        }
    }
}
