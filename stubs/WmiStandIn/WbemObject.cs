// STAND-IN for WMI's class, instance and parameter objects (IWbemClassObject): not a rebuild of WMI.
// Properties are plain .NET values from the data file or from Put; VARIANTs are made the way WMI
// makes them (uint64 as VT_BSTR, string arrays as safearrays of the oleaut32 stand-in).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace RenveTor.Stubs.Wmi;

/// <summary>A class of the data file: its key properties, the methods it declares, its instances.</summary>
internal sealed record WbemClass(string Name, string[] Keys, Dictionary<string, WbemMethod> Methods, List<WbemObject> Instances);

/// <summary>
/// "create" (class method): a new instance made of the in-parameters. "set" (instance method): the
/// in-parameters written on the instance. Both give ReturnValue 0.
/// </summary>
internal sealed record WbemMethod(string Does, string[] In);

[GeneratedComClass]
internal sealed partial class WbemObject(WbemRepository repo, WbemClass? cls, string className, bool isClass,
    OrderedDictionary<string, object?> props) : IWbemClassObject
{
    internal const int E_NOTIMPL = unchecked((int)0x80004001);
    internal const int WBEM_E_NOT_FOUND = unchecked((int)0x80041002);
    private const int WBEM_E_TYPE_MISMATCH = unchecked((int)0x80041005);
    private const int WBEM_S_NO_MORE_DATA = 0x40005;
    private const int WBEM_FLAG_NONSYSTEM_ONLY = 0x40;
    private const ushort VT_NULL = 1, VT_I2 = 2, VT_I4 = 3, VT_R8 = 5, VT_BSTR = 8, VT_BOOL = 11, VT_UI1 = 17, VT_ARRAY = 0x2000;

    private List<KeyValuePair<string, object?>>? _enum;
    private int _enumPos;

    public OrderedDictionary<string, object?> Props => props;

    public static WbemObject Parameters(WbemRepository repo, IEnumerable<string> names, bool isClass)
        => new(repo, null, "__PARAMETERS", isClass, new(names.Select(n => KeyValuePair.Create(n, (object?)null)), StringComparer.OrdinalIgnoreCase));

    public WbemObject Copy() => new(repo, cls, className, isClass, new(props, StringComparer.OrdinalIgnoreCase));

    /// <summary>Class.Key="value",Key2=2 for an instance, the class name for a class, null for parameters.</summary>
    public string? RelPath => cls is null ? null
        : isClass ? className
        : className + "." + string.Join(",", cls.Keys.Select(k => props.GetValueOrDefault(k) is string s
            ? $"{k}=\"{s.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"" : $"{k}={Text(props.GetValueOrDefault(k))}"));

    private IEnumerable<KeyValuePair<string, object?>> SystemProperties()
    {
        string? rel = RelPath;
        yield return KeyValuePair.Create("__CLASS", (object?)className);
        yield return KeyValuePair.Create("__RELPATH", (object?)rel);
        yield return KeyValuePair.Create("__PATH", (object?)(rel is null ? null : $@"\\{repo.Server}\{repo.Namespace}:{rel}"));
        yield return KeyValuePair.Create("__NAMESPACE", (object?)repo.Namespace);
        yield return KeyValuePair.Create("__SERVER", (object?)repo.Server);
    }

    /// <summary>The value as WQL and object paths compare it.</summary>
    public static string? Text(object? value) => value switch
    {
        bool b => b ? "TRUE" : "FALSE",
        string or int or double => Convert.ToString(value, CultureInfo.InvariantCulture),
        _ => null,
    };

    public int Get(string name, int flags, out VARIANT val, out int type, out int flavor)
    {
        val = default;
        type = flavor = 0;
        foreach (var (key, value) in name.StartsWith("__", StringComparison.Ordinal) ? SystemProperties() : props)
        {
            if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) { val = ToVariant(value); return 0; }
        }
        return WBEM_E_NOT_FOUND;
    }

    public int Put(string name, int flags, in VARIANT val, int type)
    {
        if (!props.ContainsKey(name)) return WBEM_E_NOT_FOUND;
        if (!TryFromVariant(val, out object? value)) return WBEM_E_TYPE_MISMATCH;
        props[name] = value;
        return 0;
    }

    public int BeginEnumeration(int flags)
    {
        _enum = ((flags & WBEM_FLAG_NONSYSTEM_ONLY) != 0 ? props : SystemProperties().Concat(props)).ToList();
        _enumPos = 0;
        return 0;
    }

    public int Next(int flags, ref nint name, out VARIANT val, out int type, out int flavor)
    {
        val = default;
        type = flavor = 0;
        if (_enum is null || _enumPos >= _enum.Count) return WBEM_S_NO_MORE_DATA;
        var (key, value) = _enum[_enumPos++];
        name = Marshal.StringToBSTR(key);
        val = ToVariant(value);
        return 0;
    }

    public int EndEnumeration() { _enum = null; return 0; }

    public int SpawnInstance(int flags, out nint ppNewInstance)
    {
        ppNewInstance = WmiStandIn.Expose<IWbemClassObject>(new WbemObject(repo, cls, className, false, new(props, StringComparer.OrdinalIgnoreCase)));
        return 0;
    }

    public int GetMethod(string name, int flags, out nint ppIn, out nint ppOut)
    {
        ppIn = ppOut = 0;
        if (cls is null || !cls.Methods.TryGetValue(name, out var method)) return WBEM_E_NOT_FOUND;
        // As WMI does, a method without in-parameters has no in-signature.
        if (method.In.Length > 0) ppIn = WmiStandIn.Expose<IWbemClassObject>(Parameters(repo, method.In, true));
        ppOut = WmiStandIn.Expose<IWbemClassObject>(Parameters(repo, ["ReturnValue"], true));
        return 0;
    }

    public int GetQualifierSet() => E_NOTIMPL;
    public int Delete() => E_NOTIMPL;
    public int GetNames() => E_NOTIMPL;
    public int GetPropertyQualifierSet() => E_NOTIMPL;
    public int Clone() => E_NOTIMPL;
    public int GetObjectText() => E_NOTIMPL;
    public int SpawnDerivedClass() => E_NOTIMPL;
    public int CompareTo() => E_NOTIMPL;
    public int GetPropertyOrigin() => E_NOTIMPL;
    public int InheritsFrom() => E_NOTIMPL;

    private static VARIANT ToVariant(object? value)
    {
        var v = new VARIANT();
        switch (value)
        {
            case null: v.vt = VT_NULL; break;
            case string s: v.vt = VT_BSTR; v.val = Marshal.StringToBSTR(s); break;
            case int i: v.vt = VT_I4; v.val = i; break;
            case bool b: v.vt = VT_BOOL; v.val = b ? 0xFFFF : 0; break;
            case double d: v.vt = VT_R8; v.val = (nint)BitConverter.DoubleToInt64Bits(d); break;
            case string[] arr:
                v.vt = VT_ARRAY | VT_BSTR;
                v.val = SafeArrayCreateVector(VT_BSTR, 0, (uint)arr.Length);
                for (int k = 0; k < arr.Length; k++)
                {
                    nint bstr = Marshal.StringToBSTR(arr[k]);
                    _ = SafeArrayPutElement(v.val, in k, bstr);
                    Marshal.FreeBSTR(bstr);
                }
                break;
        }
        return v;
    }

    private static bool TryFromVariant(in VARIANT v, out object? value)
    {
        value = v.vt switch
        {
            0 or VT_NULL => null,
            VT_BSTR => v.val != 0 ? Marshal.PtrToStringBSTR(v.val) : null,
            VT_I4 => (int)v.val,
            VT_I2 => (int)(short)v.val,
            VT_UI1 => (int)(byte)v.val,
            VT_BOOL => (short)v.val != 0,
            VT_R8 => BitConverter.Int64BitsToDouble(v.val),
            _ => v,
        };
        return value is not VARIANT;
    }

    [LibraryImport("oleaut32.dll")]
    private static partial nint SafeArrayCreateVector(ushort vt, int lowerBound, uint count);

    [LibraryImport("oleaut32.dll")]
    private static partial int SafeArrayPutElement(nint psa, in int index, nint bstr);
}
