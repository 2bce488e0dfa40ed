using System.Runtime.InteropServices;

namespace RenveTor.Management.Cim;

/// <summary>
/// Structure VARIANT Win32 simplifiée : vt + 3 ushort réservés, puis une union de 8 octets
/// traitée comme <c>nint</c> (valeurs scalaires simples : int, double, BSTR, IUnknown/IDispatch…).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct VARIANT
{
    public ushort VarType;
    public ushort wReserved1;
    public ushort wReserved2;
    public ushort wReserved3;
    /// <summary>
    /// The union starts at offset 8. R8 and I8 reads assume val holds all 64 bits.
    /// </summary>
    public nint val;

    public static VARIANT Empty => default;
}
