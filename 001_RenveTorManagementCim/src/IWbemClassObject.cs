/*
 * Declares the WMI class-object vtable for source-generated COM interop. It reads and writes
 * properties by name and walks them with BeginEnumeration, Next and EndEnumeration. GetMethod
 * fetches a method's in and out signatures, and SpawnInstance turns the in signature into a
 * parameter object that can be filled. Every method returns its HRESULT as an int, and object
 * results come back as raw pointers the caller owns.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Management.Cim;

/// <summary>
/// IWbemClassObject: describes an object or method that can be returned by management infrastructure.
/// IID: {dc12a681-737f-11cf-884d-00aa004b2e24}
/// </summary>
[GeneratedComInterface]
[Guid("dc12a681-737f-11cf-884d-00aa004b2e24")]
internal partial interface IWbemClassObject
{
    /// <summary>
    /// Slots follow declaration order, so these numbered members keep the later methods at their
    /// native offsets; removing or reordering any entry shifts every call after it.
    /// </summary>
    [PreserveSig]
    int _slot0_GetQualifierSet();

    [PreserveSig]
    int Get(
        [MarshalAs(UnmanagedType.LPWStr)] string wszName,
        int lFlags,
        out VARIANT pVal,
        out int pType,
        out int plFlavor);

    [PreserveSig]
    int Put(
        [MarshalAs(UnmanagedType.LPWStr)] string wszName,
        int lFlags,
        in VARIANT pVal,
        int Type);

    [PreserveSig]
    int _slot3_Delete();

    [PreserveSig]
    int GetNames(
        [MarshalAs(UnmanagedType.LPWStr)] string? wszQualifierName,
        int lFlags,
        in VARIANT pQualifierVal,
        out nint pNames);

    [PreserveSig]
    int BeginEnumeration(
        int lEnumFlags);

    /// <summary>
    /// Valid only between BeginEnumeration and EndEnumeration; the name comes back as a raw BSTR
    /// pointer that the caller must free.
    /// </summary>
    [PreserveSig]
    int Next(
        int lFlags,
        ref nint strName,
        out VARIANT pVal,
        out int pType,
        out int plFlavor);

    [PreserveSig]
    int EndEnumeration();

    [PreserveSig]
    int _slot8_GetPropertyQualifierSet();

    [PreserveSig]
    int _slot9_Clone();

    [PreserveSig]
    int _slot10_GetObjectText();

    [PreserveSig]
    int _slot11_SpawnDerivedClass();

    [PreserveSig]
    int SpawnInstance(
        int lFlags,
        out nint ppNewInstance);

    [PreserveSig]
    int _slot13_CompareTo();

    [PreserveSig]
    int _slot14_GetPropertyOrigin();

    [PreserveSig]
    int _slot15_InheritsFrom();

    [PreserveSig]
    int GetMethod(
        [MarshalAs(UnmanagedType.LPWStr)] string wszName,
        int lFlags,
        out nint ppInSignature,
        out nint ppOutSignature);
}
