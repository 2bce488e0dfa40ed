/*
 * Holds the out-parameters of a WMI method call in a case-insensitive dictionary. From walks the
 * non-system properties of the returned object, copies each name and value into managed form, and
 * frees the native string and VARIANT on every pass. ReturnValue is read from that dictionary.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenveTor.Management.Cim;

/// <summary>
/// Résultat d'un appel de méthode CIM via COM : paramètres sortants (peut être vide).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CimMethodCallResult
{
    private CimMethodCallResult(Dictionary<string, object?> outParameters)
    {
        OutParameters = outParameters;
    }

    public IReadOnlyDictionary<string, object?> OutParameters { get; }

    /// <summary>
    /// A missing or null "ReturnValue" entry reads as 0, the same as a method that returned 0.
    /// </summary>
    public uint ReturnValue
    {
        get
        {
            if (OutParameters.TryGetValue("ReturnValue", out var value) && value is not null)
            {
                return Convert.ToUInt32(value);
            }

            return 0;
        }
    }

    internal static CimMethodCallResult From(IWbemClassObject? outParams)
    {
        var dictionary = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // ExecMethod may give no out-parameters object; the result is then an empty dictionary.
        if (outParams is null)
        {
            return new CimMethodCallResult(dictionary);
        }

        // WBEM_FLAG_NONSYSTEM_ONLY restricts the enumeration to non-system properties, so values such
        // as __PATH do not appear in the out parameters.
        int rc = outParams.BeginEnumeration(WmiInterop.WBEM_FLAG_NONSYSTEM_ONLY);
        // A failed BeginEnumeration also yields an empty result instead of an exception.
        if (rc < 0)
        {
            return new CimMethodCallResult(dictionary);
        }

        try
        {
            while (true)
            {
                nint pStrName = 0;
                var variant = new VARIANT();
                int next = outParams.Next(0, ref pStrName, out variant, out _, out _);
                // Any non-zero status, including the end-of-enumeration code, stops the loop after
                // freeing whatever name and VARIANT were returned.
                if (next != 0)
                {
                    if (pStrName != 0)
                    {
                        WmiInterop.SysFreeString(pStrName);
                    }

                    WmiInterop.VariantClear(ref variant);
                    break;
                }

                // The name is copied into a managed string before its BSTR is freed.
                string? name = pStrName != 0 ? Marshal.PtrToStringBSTR(pStrName) : null;
                if (pStrName != 0)
                {
                    WmiInterop.SysFreeString(pStrName);
                }

                // A repeated name overwrites the earlier entry, and an empty name is dropped.
                if (!string.IsNullOrEmpty(name))
                {
                    dictionary[name] = VariantConvert.ToObject(in variant);
                }

                // The VARIANT is cleared after conversion, so ToObject's result must not depend on
                // the native memory.
                WmiInterop.VariantClear(ref variant);
            }
        }
        finally
        {
            // EndEnumeration runs even if a conversion throws partway through.
            outParams.EndEnumeration();
        }

        return new CimMethodCallResult(dictionary);
    }
}
