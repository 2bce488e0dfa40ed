// STAND-IN for the WMI service's COM surface (wbemcli.h, objidl.h), seen from the server side: the
// vtables of IClassFactory, IWbemLocator, IWbemServices, IEnumWbemClassObject and IWbemClassObject
// up to the last slot RenveTor.Management.Cim calls. Slots it never calls answer E_NOTIMPL.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Stubs.Wmi;

/// <summary>16 bytes, as RenveTor.Management.Cim declares it: vt, three reserved words, the value.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VARIANT
{
    public ushort vt;
    public ushort r1, r2, r3;
    public nint val;
}

[GeneratedComInterface, Guid("00000001-0000-0000-C000-000000000046")]
internal partial interface IClassFactory
{
    [PreserveSig] int CreateInstance(nint outer, in Guid riid, out nint ppv);
    [PreserveSig] int LockServer(int fLock);
}

[GeneratedComInterface, Guid("dc12a687-737f-11cf-884d-00aa004b2e24")]
internal partial interface IWbemLocator
{
    [PreserveSig]
    int ConnectServer([MarshalAs(UnmanagedType.BStr)] string? resource, [MarshalAs(UnmanagedType.BStr)] string? user,
        [MarshalAs(UnmanagedType.BStr)] string? password, [MarshalAs(UnmanagedType.BStr)] string? locale,
        int securityFlags, [MarshalAs(UnmanagedType.BStr)] string? authority, nint ctx, out nint ppNamespace);
}

[GeneratedComInterface, Guid("9556dc99-828c-11cf-a37e-00aa003240c7")]
internal partial interface IWbemServices
{
    [PreserveSig] int OpenNamespace();
    [PreserveSig] int CancelAsyncCall();
    [PreserveSig] int QueryObjectSink();
    [PreserveSig] int GetObject([MarshalAs(UnmanagedType.BStr)] string? path, int flags, nint ctx, out nint ppObject, nint ppCallResult);
    [PreserveSig] int GetObjectAsync();
    [PreserveSig] int PutClass();
    [PreserveSig] int PutClassAsync();
    [PreserveSig] int DeleteClass();
    [PreserveSig] int DeleteClassAsync();
    [PreserveSig] int CreateClassEnum();
    [PreserveSig] int CreateClassEnumAsync();
    [PreserveSig] int PutInstance();
    [PreserveSig] int PutInstanceAsync();
    [PreserveSig] int DeleteInstance([MarshalAs(UnmanagedType.BStr)] string? path, int flags, nint ctx, nint ppCallResult);
    [PreserveSig] int DeleteInstanceAsync();
    [PreserveSig] int CreateInstanceEnum();
    [PreserveSig] int CreateInstanceEnumAsync();
    [PreserveSig] int ExecQuery([MarshalAs(UnmanagedType.BStr)] string? language, [MarshalAs(UnmanagedType.BStr)] string? query, int flags, nint ctx, out nint ppEnum);
    [PreserveSig] int ExecQueryAsync();
    [PreserveSig] int ExecNotificationQuery();
    [PreserveSig] int ExecNotificationQueryAsync();
    [PreserveSig]
    int ExecMethod([MarshalAs(UnmanagedType.BStr)] string? path, [MarshalAs(UnmanagedType.BStr)] string? method, int flags,
        nint ctx, nint pInParams, out nint ppOutParams, nint ppCallResult);
}

[GeneratedComInterface, Guid("027947e1-d731-11ce-a357-000000000001")]
internal partial interface IEnumWbemClassObject
{
    [PreserveSig] int Reset();
    [PreserveSig] int Next(int timeout, uint count, nint apObjects, out uint returned);
}

[GeneratedComInterface, Guid("dc12a681-737f-11cf-884d-00aa004b2e24")]
internal partial interface IWbemClassObject
{
    [PreserveSig] int GetQualifierSet();
    [PreserveSig] int Get([MarshalAs(UnmanagedType.LPWStr)] string name, int flags, out VARIANT val, out int type, out int flavor);
    [PreserveSig] int Put([MarshalAs(UnmanagedType.LPWStr)] string name, int flags, in VARIANT val, int type);
    [PreserveSig] int Delete();
    [PreserveSig] int GetNames();
    [PreserveSig] int BeginEnumeration(int flags);
    [PreserveSig] int Next(int flags, ref nint name, out VARIANT val, out int type, out int flavor);
    [PreserveSig] int EndEnumeration();
    [PreserveSig] int GetPropertyQualifierSet();
    [PreserveSig] int Clone();
    [PreserveSig] int GetObjectText();
    [PreserveSig] int SpawnDerivedClass();
    [PreserveSig] int SpawnInstance(int flags, out nint ppNewInstance);
    [PreserveSig] int CompareTo();
    [PreserveSig] int GetPropertyOrigin();
    [PreserveSig] int InheritsFrom();
    [PreserveSig] int GetMethod([MarshalAs(UnmanagedType.LPWStr)] string name, int flags, out nint ppIn, out nint ppOut);
}
