using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Management.Cim;

/// <summary>
/// IEnumWbemClassObject: forward-only enumerator returned by ExecQuery.
/// IID: {027947e1-d731-11ce-a357-000000000001}
/// </summary>
[GeneratedComInterface]
[Guid("027947e1-d731-11ce-a357-000000000001")]
internal partial interface IEnumWbemClassObject
{
    [PreserveSig]
    int Reset();

    [PreserveSig]
    int Next(int lTimeout, uint uCount, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] nint[] apObjects, out uint puReturned);
}
