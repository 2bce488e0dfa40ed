/*
 * Wraps one WMI object as a read-only row. The constructor copies every non-system property into a
 * case-insensitive dictionary and reads __CLASS and __PATH separately. Each read step catches its
 * own exception and logs it to stderr, so a bad property or a null object leaves a partly filled
 * row rather than failing the query. FromObject keeps the COM object so CimClient can later run
 * methods on it or delete it by path. FromEmbedded wraps a raw pointer, takes its own reference,
 * and keeps only the copied values.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace RenveTor.Management.Cim;

/// <summary>
/// Wrapper de lecture sur une instance <c>IWbemClassObject</c> issue de
/// <see cref="CimClient.Query(string)"/> ou <see cref="CimClient.First(string)"/>.
///
/// Le RCW (Runtime-Callable Wrapper) est géré par le runtime — pas besoin de Release explicite.
/// L'instance est matérialisée eagerly dans <see cref="_values"/> au moment de la construction.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CimRow : IDisposable
{
    private readonly Dictionary<string, object?> _values;
    private readonly string _className;
    private readonly string _path;
    /// <summary>
    /// Not readonly so Dispose can clear it; it stays null for embedded rows, and CimClient.Invoke
    /// refuses a row without it.
    /// </summary>
    private IWbemClassObject? _obj;

    private CimRow(IWbemClassObject? obj, bool keepObject)
    {
        _values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Chaque lecture COM est isolée : une exception est journalisée sur stderr sans
        // interrompre la matérialisation de la ligne.
        try
        {
            ReadProperties(obj, _values);
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine($"[CimRow] ReadProperties: {ex.GetType().Name}: {ex.Message}");
        }

        try
        {
            // A missing or non-string __CLASS becomes an empty string, never null.
            _className = ReadSystemString(obj, "__CLASS") ?? "";
        }
        catch (Exception ex)
        {
            _className = "";
            System.Console.Error.WriteLine($"[CimRow] __CLASS: {ex.GetType().Name}: {ex.Message}");
        }

        try
        {
            // An empty Path later makes CimClient's ExecMethod and DeleteInstance paths throw.
            _path = ReadSystemString(obj, "__PATH") ?? "";
        }
        catch (Exception ex)
        {
            _path = "";
            System.Console.Error.WriteLine($"[CimRow] __PATH: {ex.GetType().Name}: {ex.Message}");
        }

        _obj = keepObject ? obj : null;
    }

    internal static CimRow FromObject(IWbemClassObject? obj) => new(obj, keepObject: true);

    /// <summary>
    /// AddRef comes before Wrap so the wrapper owns a reference of its own and the caller's pointer
    /// stays valid; a null wrap gives a null row.
    /// </summary>
    internal static CimRow? FromEmbedded(nint pUnk)
    {
        var raw = AddRef(pUnk);
        var obj = WmiInterop.Wrap<IWbemClassObject>(raw);
        if (obj is null)
        {
            return null;
        }
        return new CimRow(obj, keepObject: false);
    }

    internal IWbemClassObject? Object => _obj;

    public string ClassName => _className;

    public string Path => _path;

    /// <summary>
    /// An unknown name returns null, with no exception.
    /// </summary>
    public object? this[string name] => _values.GetValueOrDefault(name);

    public string GetString(string name, string fallback = "")
    {
        // A value that is not a string, such as an integer property, also yields the fallback.
        return this[name] as string ?? fallback;
    }

    public string? GetNullableString(string name) => this[name] as string;

    public int GetInt32(string name, int fallback = 0)
    {
        var val = this[name];
        // Only null uses the fallback; Convert.ToInt32 throws on out-of-range values, e.g. a uint
        // of 3000000000.
        return val is null ? fallback : Convert.ToInt32(val);
    }

    public ulong GetUInt64(string name, ulong fallback = 0UL)
    {
        var val = this[name];
        return val is null ? fallback : Convert.ToUInt64(val);
    }

    /// <summary>
    /// Returns a round-trip "o" string. Offset-bearing values are already UTC, while Local ones are
    /// shifted by this machine's zone. A failed parse gives null.
    /// </summary>
    public string? GetDmtfDateTimeIso(string name)
    {
        var raw = GetNullableString(name);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            var value = CimDateTimeParser.ParseDmtfDateTime(raw);
            return value?.ToUniversalTime().ToString("o");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the COM object is released; values, ClassName and Path stay readable, but Invoke on
    /// this row then throws.
    /// </summary>
    public void Dispose()
    {
        _obj = null;
    }

    private static void ReadProperties(IWbemClassObject obj, Dictionary<string, object?> dst)
    {
        int rc = obj.BeginEnumeration(WmiInterop.WBEM_FLAG_NONSYSTEM_ONLY);
        if (rc < 0)
        {
            return;
        }

        try
        {
            while (true)
            {
                nint pStrName = 0;
                VARIANT variant;
                int next;
                try
                {
                    // An exception from Next ends the loop but keeps the properties already read.
                    next = obj.Next(0, ref pStrName, out variant, out _, out _);
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine($"[CimRow] Next: {ex.GetType().Name}: {ex.Message}");
                    break;
                }
                if (next != 0)
                {
                    if (pStrName != 0)
                    {
                        WmiInterop.SysFreeString(pStrName);
                    }
                    WmiInterop.VariantClear(ref variant);
                    break;
                }

                string? name = null;
                try
                {
                    name = pStrName != 0 ? Marshal.PtrToStringBSTR(pStrName) : null;
                }
                catch (Exception ex)
                {
                    System.Console.Error.WriteLine($"[CimRow] PtrToStringBSTR: {ex.GetType().Name}: {ex.Message}");
                }
                if (pStrName != 0)
                {
                    WmiInterop.SysFreeString(pStrName);
                }

                // A conversion failure logs the VARIANT type and skips only that property.
                if (!string.IsNullOrEmpty(name))
                {
                    try
                    {
                        dst[name] = VariantConvert.ToObject(in variant);
                    }
                    catch (Exception ex)
                    {
                        System.Console.Error.WriteLine($"[CimRow] ToObject({name}, vt=0x{variant.VarType:X4}): {ex.GetType().Name}: {ex.Message}");
                    }
                }

                // Cleared on every pass, whether or not the value was stored.
                WmiInterop.VariantClear(ref variant);
            }
        }
        finally
        {
            // Runs after every break so the object's enumeration state is reset.
            obj.EndEnumeration();
        }
    }

    /// <summary>
    /// Uses Get because system properties are excluded from the enumeration; a failed HRESULT or a
    /// non-string value gives null.
    /// </summary>
    private static string? ReadSystemString(IWbemClassObject obj, string name)
    {
        int hr = obj.Get(name, 0, out VARIANT variant, out _, out _);
        try
        {
            if (hr < 0)
            {
                return null;
            }

            return VariantConvert.ToObject(in variant) as string;
        }
        finally
        {
            WmiInterop.VariantClear(ref variant);
        }
    }

    /// <summary>
    /// A zero pointer is returned unchanged with no AddRef.
    /// </summary>
    private static nint AddRef(nint pUnk)
    {
        if (pUnk == 0)
        {
            return 0;
        }
        Marshal.AddRef(pUnk);
        return pUnk;
    }
}
