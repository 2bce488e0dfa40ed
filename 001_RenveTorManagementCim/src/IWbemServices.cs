/*
 * Declares the WMI services vtable for source-generated COM interop. It exposes only object
 * lookup, instance deletion, query execution and method execution; the other entries occupy slots
 * so these four land at their native offsets. Strings travel as BSTRs, object results return as
 * raw pointers that the caller must wrap and release, and HRESULTs come back as ints.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Management.Cim;

/// <summary>
/// IWbemServices: media for manipulating CIM objects.
/// IID: {9556dc99-828c-11cf-a37e-00aa003240c7}
/// </summary>
[GeneratedComInterface]
[Guid("9556dc99-828c-11cf-a37e-00aa003240c7")]
internal partial interface IWbemServices
{
    [PreserveSig]
    int _slot0_OpenNamespace();

    [PreserveSig]
    int _slot1_CancelAsyncCall();

    [PreserveSig]
    int _slot2_QueryObjectSink();

    /// <summary>
    /// ppCallResult is a raw pointer rather than an out parameter, so zero can be passed to request
    /// no call-result object.
    /// </summary>
    [PreserveSig]
    int GetObject(
        [MarshalAs(UnmanagedType.BStr)] string strObjectPath,
        int lFlags,
        nint pCtx,
        out nint ppObject,
        nint ppCallResult);

    [PreserveSig]
    int _slot4_GetObjectAsync();

    [PreserveSig]
    int _slot5_PutClass();

    [PreserveSig]
    int _slot6_PutClassAsync();

    [PreserveSig]
    int _slot7_DeleteClass();

    [PreserveSig]
    int _slot8_DeleteClassAsync();

    [PreserveSig]
    int _slot9_CreateClassEnum();

    [PreserveSig]
    int _slot10_CreateClassEnumAsync();

    [PreserveSig]
    int _slot11_PutInstance();

    [PreserveSig]
    int _slot12_PutInstanceAsync();

    [PreserveSig]
    int DeleteInstance(
        [MarshalAs(UnmanagedType.BStr)] string strObjectPath,
        int lFlags,
        nint pCtx,
        nint ppCallResult);

    [PreserveSig]
    int _slot14_DeleteInstanceAsync();

    [PreserveSig]
    int _slot15_CreateInstanceEnum();

    [PreserveSig]
    int _slot16_CreateInstanceEnumAsync();

    /// <summary>
    /// strQueryLanguage is "WQL" for WMI queries, and ppEnum receives an enumerator over the
    /// matching objects.
    /// </summary>
    [PreserveSig]
    int ExecQuery(
        [MarshalAs(UnmanagedType.BStr)] string strQueryLanguage,
        [MarshalAs(UnmanagedType.BStr)] string strQuery,
        int lFlags,
        nint pCtx,
        out nint ppEnum);

    [PreserveSig]
    int _slot18_ExecQueryAsync();

    [PreserveSig]
    int _slot19_ExecNotificationQuery();

    [PreserveSig]
    int _slot20_ExecNotificationQueryAsync();

    /// <summary>
    /// pInParams takes a raw class-object pointer, such as one made by SpawnInstance on GetMethod's
    /// in signature; zero passes no arguments.
    /// </summary>
    [PreserveSig]
    int ExecMethod(
        [MarshalAs(UnmanagedType.BStr)] string strObjectPath,
        [MarshalAs(UnmanagedType.BStr)] string strMethodName,
        int lFlags,
        nint pCtx,
        nint pInParams,
        out nint ppOutParams,
        nint ppCallResult);
}
