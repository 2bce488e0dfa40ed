/*
 * Converts values between the raw VARIANT layout and .NET objects, in both directions. ToObject
 * switches on the type tag and reads scalars straight from the 8-byte val field. Tagged arrays go
 * to ReadArray, which walks one-dimensional safearrays element by element through WmiInterop and
 * uses EmptyArrayFor when the bound range is empty. FromObject goes the other way and allocates a
 * BSTR for strings, 64-bit integers and any unmatched type, so its result must be released with
 * VariantClear. A long written by FromObject travels as a decimal string, which is also how
 * ToObject returns 64-bit values.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace RenveTor.Management.Cim;

/// <summary>
/// Conversion <see cref="VARIANT"/> ⇄ .NET. Couvre les types CIM courants : scalaires (chaîne,
/// entier signé/non signé, booléen, réel, objet embarqué) et tableaux (safearray) de chaînes,
/// d'entiers et d'objets — retournés en <c>string[]</c>, <c>int[]</c> ou <c>CimRow[]</c>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class VariantConvert
{
    /// <summary>
    /// These are the standard VARTYPE tags. VT_ARRAY is a flag bit OR'ed onto an element tag, so an
    /// array of BSTR is tagged 0x2008.
    /// </summary>
    private const ushort VT_EMPTY = 0;
    private const ushort VT_NULL = 1;
    private const ushort VT_I2 = 2;
    private const ushort VT_I4 = 3;
    private const ushort VT_R4 = 4;
    private const ushort VT_R8 = 5;
    private const ushort VT_BSTR = 8;
    private const ushort VT_BOOL = 11;
    private const ushort VT_UNKNOWN = 13;
    private const ushort VT_I1 = 16;
    private const ushort VT_UI1 = 17;
    private const ushort VT_UI2 = 18;
    private const ushort VT_UI4 = 19;
    private const ushort VT_I8 = 20;
    private const ushort VT_UI8 = 21;
    private const ushort VT_INT = 22;
    private const ushort VT_UINT = 23;
    private const ushort VT_ARRAY = 0x2000;

    /// <summary>Lit un VARIANT en .NET (le VARIANT reste propriété de l'appelant).</summary>
    internal static object? ToObject(in VARIANT v)
    {
        ushort vt = v.VarType;
        // The array flag is tested first. Masking it off leaves the element tag that ReadArray
        // dispatches on, so 0x2003 becomes VT_I4.
        if ((vt & VT_ARRAY) != 0)
        {
            return ReadArray(in v, (ushort)(vt & ~VT_ARRAY));
        }

        // Each scalar is decoded from the low bytes of val, and the cast width decides how many
        // bits count. VT_BOOL and VT_I2 use 16 bits, VT_R4 reinterprets the low 32 bits as a
        // float, and VT_R8 uses all 64 as a double. Unsigned 32- and 16-bit values come back
        // reinterpreted as int and short, so a UI4 of 0xFFFFFFFF reads as -1. A BSTR is copied
        // into a managed string and its pointer is left to the caller. Unknown tags yield null
        // rather than throwing.
        return vt switch
        {
            VT_EMPTY or VT_NULL => null,
            VT_BSTR => v.val != 0 ? Marshal.PtrToStringBSTR(v.val) : null,
            VT_I4 or VT_INT => (int)v.val,
            VT_UI4 or VT_UINT => unchecked((int)(uint)v.val),
            VT_I2 => (short)v.val,
            VT_UI2 => unchecked((short)(ushort)v.val),
            VT_UI1 => unchecked((byte)v.val),
            VT_I1 => unchecked((byte)(sbyte)v.val),
            VT_BOOL => ((short)v.val) != 0,
            VT_R4 => BitConverter.Int32BitsToSingle((int)v.val),
            VT_R8 => BitConverter.Int64BitsToDouble((long)v.val),
            VT_I8 => ((long)v.val).ToString(CultureInfo.InvariantCulture),
            VT_UI8 => ((ulong)v.val).ToString(CultureInfo.InvariantCulture),
            VT_UNKNOWN => v.val != 0 ? CimRow.FromEmbedded(v.val) : null,
            _ => null,
        };
    }

    /// <summary>Lit un safearray représenté en .NET selon son type élément.</summary>
    private static unsafe object? ReadArray(in VARIANT v, ushort elemVt)
    {
        // A null pointer, more than one dimension or a failing bound query each yields null
        // instead of an exception.
        nint psa = v.val;
        if (psa == 0) { return null; }
        if (WmiInterop.SafeArrayGetDim(psa) != 1) { return null; }
        if (WmiInterop.SafeArrayGetLBound(psa, 1, out int lb) < 0) { return null; }
        if (WmiInterop.SafeArrayGetUBound(psa, 1, out int ub) < 0) { return null; }
        // Bounds are inclusive. With lb=1 and ub=3 there are 3 elements, read at indices 1, 2 and
        // 3. With lb=0 and ub=-1 the count is 0, which returns a typed empty array.
        int count = ub - lb + 1;
        if (count <= 0) { return EmptyArrayFor(elemVt); }

        switch (elemVt)
        {
            // Each successful SafeArrayGetElement hands out its own copy of the BSTR, which is
            // freed right after conversion. A failed read or a null string becomes "", so the
            // result never holds null.
            case VT_BSTR:
                {
                    string[] arr = new string[count];
                    for (int k = 0; k < count; k++)
                    {
                        int idx = lb + k;
                        nint pStr = 0;
                        if (WmiInterop.SafeArrayGetElement(psa, in idx, (nint)(&pStr)) >= 0 && pStr != 0)
                        {
                            arr[k] = Marshal.PtrToStringBSTR(pStr) ?? "";
                            WmiInterop.SysFreeString(pStr);
                        }
                        else
                        {
                            arr[k] = "";
                        }
                    }
                    return arr;
                }
            // All four 32-bit integer tags share this path and copy 4 bytes per element. The
            // return code is not checked, so a read that doesn't fill the slot leaves its initial
            // 0.
            case VT_I4: case VT_INT: case VT_UI4: case VT_UINT:
                {
                    int[] arr = new int[count];
                    for (int k = 0; k < count; k++)
                    {
                        int idx = lb + k;
                        int val = 0;
                        WmiInterop.SafeArrayGetElement(psa, in idx, (nint)(&val));
                        arr[k] = val;
                    }
                    return arr;
                }
            case VT_UNKNOWN:
                {
                    // Élément nul ou lecture en échec → ignoré ; les autres sont matérialisés.
                    CimRow[] arr = new CimRow[count];
                    int kept = 0;
                    for (int k = 0; k < count; k++)
                    {
                        int idx = lb + k;
                        nint pUnk = 0;
                        // The fetched pointer carries its own reference, which is released after
                        // FromEmbedded runs, whether or not a row came back.
                        if (WmiInterop.SafeArrayGetElement(psa, in idx, (nint)(&pUnk)) < 0 || pUnk == 0) { continue; }
                        CimRow? row = CimRow.FromEmbedded(pUnk);
                        _ = Marshal.Release(pUnk);
                        if (row != null) { arr[kept++] = row; }
                    }
                    // Skipped elements leave the result shorter: 5 entries with one null give
                    // kept=4 and a 4-element copy. When nothing is skipped, the buffer is returned
                    // as is.
                    if (kept == arr.Length) { return arr; }
                    CimRow[] trimmed = new CimRow[kept];
                    Array.Copy(arr, trimmed, kept);
                    return trimmed;
                }
            default:
                return null; // safearray de type non supporté (ex. imbriqué) → null
        }
    }

    /// <summary>
    /// Matches the element types ReadArray produces, so a zero-length array has the same runtime
    /// type as a filled one. Other tags get an empty object[].
    /// </summary>
    private static object EmptyArrayFor(ushort elemVt) => elemVt switch
    {
        VT_BSTR => Array.Empty<string>(),
        VT_I4 or VT_INT or VT_UI4 or VT_UINT => Array.Empty<int>(),
        VT_UNKNOWN => Array.Empty<CimRow>(),
        _ => Array.Empty<object>(),
    };

    /// <summary>Construit un VARIANT depuis une valeur .NET (à libérer ensuite avec VariantClear).</summary>
    internal static VARIANT FromObject(object? value)
    {
        var v = new VARIANT();
        switch (value)
        {
            case null:
                v.VarType = VT_NULL;
                break;
            case string s:
                v.VarType = VT_BSTR;
                v.val = WmiInterop.SysAllocString(s);
                break;
            case bool b:
                v.VarType = VT_BOOL;
                // VARIANT_TRUE is -1 as a 16-bit value, hence 0xFFFF; false is 0.
                v.val = b ? (nint)0xFFFF : 0;
                break;
            case int i:
                v.VarType = VT_I4;
                v.val = i;
                break;
            // uint and ushort are reinterpreted into the signed slot of the same width.
            // 4000000000u is stored as -294967296 under VT_I4, and 65535 as -1 under VT_I2.
            case uint ui:
                v.VarType = VT_I4;
                v.val = unchecked((int)ui);
                break;
            case short s:
                v.VarType = VT_I2;
                v.val = s;
                break;
            case ushort us:
                v.VarType = VT_I2;
                v.val = (short)us;
                break;
            case byte by:
                v.VarType = VT_UI1;
                v.val = by;
                break;
            // 64-bit integers travel as decimal text in a BSTR, so 12345678901 becomes
            // "12345678901".
            case long l:
                v.VarType = VT_BSTR;
                v.val = WmiInterop.SysAllocString(l.ToString(CultureInfo.InvariantCulture));
                break;
            case ulong ul:
                v.VarType = VT_BSTR;
                v.val = WmiInterop.SysAllocString(ul.ToString(CultureInfo.InvariantCulture));
                break;
            default:
                // À défaut, on passe la valeur en chaîne.
                v.VarType = VT_BSTR;
                // A double such as 1.5 becomes "1.5" regardless of the thread culture. A null
                // conversion result becomes an empty string.
                v.val = WmiInterop.SysAllocString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                break;
        }
        return v;
    }
}
