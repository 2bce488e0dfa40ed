// STAND-IN for the WMI service (winmgmt) of Windows: not a rebuild of it. An in-memory namespace
// loaded from a JSON data file (wmi-data.json), served through the WMI COM interfaces to
// RenveTor.Management.Cim, whose code runs unchanged over the ole32/oleaut32 stand-ins (native/).
// It answers "SELECT * FROM Class [WHERE Prop = 'value']" (or "SELECT A, B FROM ..."), GetObject,
// DeleteInstance and ExecMethod on the methods the data declares. Register() hands its IWbemLocator
// class factory to ole32's CoRegisterClassObject, so that CoCreateInstance(CLSID_WbemLocator) reaches it.
// In a program that does not call it, such as the agent, StartupHook calls it (DOTNET_STARTUP_HOOKS).
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenveTor.Stubs.Wmi;

public static partial class WmiStandIn
{
    private static readonly Guid CLSID_WbemLocator = new("4590f811-1d3a-11d0-891f-00aa004b2e24");
    private static readonly StrategyBasedComWrappers Cw = new();

    /// <summary>
    /// Loads the data file (default: the one WMI_STANDIN_DATA names, else wmi-data.json beside this
    /// assembly) and registers the locator.
    /// </summary>
    public static void Register(string? dataPath = null)
    {
        var repo = WbemRepository.Load(dataPath ?? Environment.GetEnvironmentVariable("WMI_STANDIN_DATA")
            ?? Path.Combine(Path.GetDirectoryName(typeof(WmiStandIn).Assembly.Location)!, "wmi-data.json"));
        nint factory = Expose<IClassFactory>(new WbemLocatorFactory(repo));
        try
        {
            Marshal.ThrowExceptionForHR(CoRegisterClassObject(CLSID_WbemLocator, factory, 1, 1, out _));
        }
        finally
        {
            Marshal.Release(factory);
        }
    }

    /// <summary>A new reference on the object's COM interface T, for the caller to release.</summary>
    internal static nint Expose<T>(object o)
    {
        nint unk = Cw.GetOrCreateComInterfaceForObject(o, CreateComInterfaceFlags.None);
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(unk, typeof(T).GUID, out nint p));
        Marshal.Release(unk);
        return p;
    }

    [LibraryImport("ole32.dll")]
    private static partial int CoRegisterClassObject(in Guid clsid, nint unk, int context, int flags, out int cookie);
}

[GeneratedComClass]
internal sealed partial class WbemLocatorFactory(WbemRepository repo) : IClassFactory
{
    public int CreateInstance(nint outer, in Guid riid, out nint ppv)
    {
        ppv = 0;
        if (outer != 0) return unchecked((int)0x80040110); // CLASS_E_NOAGGREGATION
        nint unk = WmiStandIn.Expose<IWbemLocator>(new WbemLocator(repo));
        int hr = Marshal.QueryInterface(unk, riid, out ppv);
        Marshal.Release(unk);
        return hr;
    }

    public int LockServer(int fLock) => 0;
}

[GeneratedComClass]
internal sealed partial class WbemLocator(WbemRepository repo) : IWbemLocator
{
    public int ConnectServer(string? resource, string? user, string? password, string? locale, int securityFlags,
        string? authority, nint ctx, out nint ppNamespace)
    {
        ppNamespace = 0;
        int hr = repo.Connect(resource ?? "");
        if (hr >= 0) ppNamespace = WmiStandIn.Expose<IWbemServices>(new WbemServices(repo));
        return hr;
    }
}

[GeneratedComClass]
internal sealed partial class WbemEnumerator(List<WbemObject> items, int error) : IEnumWbemClassObject
{
    private int _pos;

    public int Reset() { _pos = 0; return 0; }

    public int Next(int timeout, uint count, nint apObjects, out uint returned)
    {
        returned = 0;
        // With WBEM_FLAG_RETURN_IMMEDIATELY a query's error comes from the first Next, as in WMI.
        if (error < 0) return error;
        for (; returned < count && _pos < items.Count; returned++)
            Marshal.WriteIntPtr(apObjects, (int)returned * IntPtr.Size, WmiStandIn.Expose<IWbemClassObject>(items[_pos++]));
        return returned == count ? 0 : 1; // WBEM_S_FALSE: fewer than asked
    }
}

[GeneratedComClass]
internal sealed partial class WbemServices(WbemRepository repo) : IWbemServices
{
    private const int WBEM_E_INVALID_PARAMETER = unchecked((int)0x80041008);
    private const int WBEM_E_INVALID_QUERY_TYPE = unchecked((int)0x80041018);
    private const int WBEM_E_ALREADY_EXISTS = unchecked((int)0x80041019);
    private const int WBEM_E_INVALID_METHOD = unchecked((int)0x8004102E);
    private const int WBEM_E_INVALID_METHOD_PARAMETERS = unchecked((int)0x8004102F);
    private const int WBEM_FLAG_RETURN_IMMEDIATELY = 0x10;

    public int GetObject(string? path, int flags, nint ctx, out nint ppObject, nint ppCallResult)
    {
        ppObject = 0;
        lock (repo)
        {
            int hr = repo.Find(path ?? "", out var cls, out var instance);
            if (hr >= 0) ppObject = WmiStandIn.Expose<IWbemClassObject>(instance?.Copy() ?? repo.ClassObject(cls!));
            return hr;
        }
    }

    public int DeleteInstance(string? path, int flags, nint ctx, nint ppCallResult)
    {
        lock (repo)
        {
            int hr = repo.Find(path ?? "", out var cls, out var instance);
            if (hr >= 0 && instance is null) return WBEM_E_INVALID_PARAMETER;
            if (hr >= 0) cls!.Instances.Remove(instance!);
            return hr;
        }
    }

    public int ExecQuery(string? language, string? query, int flags, nint ctx, out nint ppEnum)
    {
        ppEnum = 0;
        if (!"WQL".Equals(language, StringComparison.OrdinalIgnoreCase)) return WBEM_E_INVALID_QUERY_TYPE;
        List<WbemObject> rows;
        int hr;
        lock (repo) hr = repo.Select(query ?? "", out rows);
        if (hr < 0 && (flags & WBEM_FLAG_RETURN_IMMEDIATELY) == 0) return hr;
        ppEnum = WmiStandIn.Expose<IEnumWbemClassObject>(new WbemEnumerator(rows, hr));
        return 0;
    }

    public int ExecMethod(string? path, string? method, int flags, nint ctx, nint pInParams, out nint ppOutParams, nint ppCallResult)
    {
        ppOutParams = 0;
        lock (repo)
        {
            int hr = repo.Find(path ?? "", out var cls, out var target);
            if (hr < 0) return hr;
            if (!cls!.Methods.TryGetValue(method ?? "", out var m)) return WBEM_E_INVALID_METHOD;
            // The in-parameters come back as the object SpawnInstance handed out.
            var args = ComWrappers.TryGetObject(pInParams, out object? o) && o is WbemObject w
                ? w.Props.Where(p => p.Value is not null).ToList() : [];
            if (m.Does == "create" && target is null)
            {
                var props = repo.ClassObject(cls).Props;
                foreach (var (name, value) in args) props[name] = value;
                target = new WbemObject(repo, cls, cls.Name, false, props);
                if (cls.Keys.Any(k => props.GetValueOrDefault(k) is null)) return WBEM_E_INVALID_PARAMETER;
                if (cls.Instances.Any(i => i.RelPath!.Equals(target.RelPath, StringComparison.OrdinalIgnoreCase))) return WBEM_E_ALREADY_EXISTS;
                cls.Instances.Add(target);
            }
            else if (m.Does == "set" && target is not null)
            {
                foreach (var (name, value) in args) target.Props[name] = value;
            }
            else
            {
                return WBEM_E_INVALID_METHOD_PARAMETERS;
            }

            var outParams = WbemObject.Parameters(repo, ["ReturnValue"], false);
            outParams.Props["ReturnValue"] = 0;
            ppOutParams = WmiStandIn.Expose<IWbemClassObject>(outParams);
            return 0;
        }
    }

    public int OpenNamespace() => WbemObject.E_NOTIMPL;
    public int CancelAsyncCall() => WbemObject.E_NOTIMPL;
    public int QueryObjectSink() => WbemObject.E_NOTIMPL;
    public int GetObjectAsync() => WbemObject.E_NOTIMPL;
    public int PutClass() => WbemObject.E_NOTIMPL;
    public int PutClassAsync() => WbemObject.E_NOTIMPL;
    public int DeleteClass() => WbemObject.E_NOTIMPL;
    public int DeleteClassAsync() => WbemObject.E_NOTIMPL;
    public int CreateClassEnum() => WbemObject.E_NOTIMPL;
    public int CreateClassEnumAsync() => WbemObject.E_NOTIMPL;
    public int PutInstance() => WbemObject.E_NOTIMPL;
    public int PutInstanceAsync() => WbemObject.E_NOTIMPL;
    public int DeleteInstanceAsync() => WbemObject.E_NOTIMPL;
    public int CreateInstanceEnum() => WbemObject.E_NOTIMPL;
    public int CreateInstanceEnumAsync() => WbemObject.E_NOTIMPL;
    public int ExecQueryAsync() => WbemObject.E_NOTIMPL;
    public int ExecNotificationQuery() => WbemObject.E_NOTIMPL;
    public int ExecNotificationQueryAsync() => WbemObject.E_NOTIMPL;
}

/// <summary>The namespace of the data file: its classes and instances, under a lock held by the callers.</summary>
internal sealed partial class WbemRepository(string ns)
{
    private const int WBEM_E_INVALID_CLASS = unchecked((int)0x80041010);
    private const int WBEM_E_INVALID_NAMESPACE = unchecked((int)0x8004100E);
    private const int WBEM_E_INVALID_QUERY = unchecked((int)0x80041017);
    private const int WBEM_E_INVALID_OBJECT_PATH = unchecked((int)0x8004103A);
    private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA);

    public string Namespace => ns;
    public string Server => Environment.MachineName;
    private Dictionary<string, WbemClass> Classes { get; } = new(StringComparer.OrdinalIgnoreCase);

    [GeneratedRegex("""^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:'((?:[^'\\]|\\.)*)'|"((?:[^"\\]|\\.)*)"|([\w.+-]+)))?\s*$""", RegexOptions.IgnoreCase)]
    private static partial Regex QueryRe();

    [GeneratedRegex("""\G(?:(?<=\.)|,)\s*(\w+)\s*=\s*(?:"((?:[^"\\]|\\.)*)"|([^,"]+))""")]
    private static partial Regex KeyRe();

    [GeneratedRegex(@"\\(.)")]
    private static partial Regex EscapeRe();

    public static WbemRepository Load(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var repo = new WbemRepository(doc.RootElement.GetProperty("namespace").GetString()!);
        foreach (var c in doc.RootElement.GetProperty("classes").EnumerateObject())
        {
            var methods = new Dictionary<string, WbemMethod>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in Members(c.Value, "methods"))
                methods[m.Name] = new(m.Value.GetProperty("does").GetString()!, Names(m.Value, "in"));
            var cls = new WbemClass(c.Name, Names(c.Value, "keys"), methods, []);
            if (c.Value.TryGetProperty("instances", out var instances))
                foreach (var i in instances.EnumerateArray())
                    cls.Instances.Add(new WbemObject(repo, cls, c.Name, false,
                        new(i.EnumerateObject().Select(p => KeyValuePair.Create(p.Name, Value(p.Value))), StringComparer.OrdinalIgnoreCase)));
            repo.Classes[c.Name] = cls;
        }
        return repo;
    }

    private static IEnumerable<JsonProperty> Members(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.EnumerateObject() : [];

    private static string[] Names(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) ? v.EnumerateArray().Select(x => x.GetString()!).ToArray() : [];

    /// <summary>uint64 and sint64 values are written as strings, the way WMI hands them out.</summary>
    private static object? Value(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt32(out int i) ? i : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => e.EnumerateArray().Select(x => x.ToString()).ToArray(),
        _ => null,
    };

    /// <summary>"root\cimv2" or "\\host\root\cimv2", where host is this machine.</summary>
    public int Connect(string resource)
    {
        if (resource.StartsWith(@"\\", StringComparison.Ordinal))
        {
            int slash = resource.IndexOf('\\', 2);
            string host = slash < 0 ? resource[2..] : resource[2..slash];
            if (!(host is "." or "localhost" or "127.0.0.1" || host.Equals(Server, StringComparison.OrdinalIgnoreCase)
                || host.Equals(System.Net.Dns.GetHostName(), StringComparison.OrdinalIgnoreCase)))
                return RPC_S_SERVER_UNAVAILABLE;
            resource = slash < 0 ? "" : resource[(slash + 1)..];
        }
        return resource.Equals(ns, StringComparison.OrdinalIgnoreCase) ? 0 : WBEM_E_INVALID_NAMESPACE;
    }

    public int Select(string query, out List<WbemObject> rows)
    {
        rows = [];
        var q = QueryRe().Match(query);
        if (!q.Success) return WBEM_E_INVALID_QUERY;
        if (!Classes.TryGetValue(q.Groups[2].Value, out var cls)) return WBEM_E_INVALID_CLASS;
        string? literal = q.Groups[4].Success ? EscapeRe().Replace(q.Groups[4].Value, "$1")
            : q.Groups[5].Success ? EscapeRe().Replace(q.Groups[5].Value, "$1")
            : q.Groups[6].Success ? q.Groups[6].Value : null;
        rows = cls.Instances
            .Where(i => literal is null || string.Equals(WbemObject.Text(i.Props.GetValueOrDefault(q.Groups[3].Value)), literal, StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Copy()).ToList();
        // A row carries the columns asked, null where the instance has no value for one.
        foreach (var column in q.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries).Where(c => c != "*"))
            foreach (var row in rows) row.Props.TryAdd(column, null);
        return 0;
    }

    /// <summary>An object path, with or without its \\server\namespace: prefix, to its class and instance (null for a class path).</summary>
    public int Find(string path, out WbemClass? cls, out WbemObject? instance)
    {
        instance = null;
        int colon = path.IndexOf(':'), dot = path.IndexOf('.');
        if (colon >= 0 && (path.StartsWith(@"\\", StringComparison.Ordinal) || dot < 0 || colon < dot)) path = path[(colon + 1)..];
        dot = path.IndexOf('.');
        if (!Classes.TryGetValue(dot < 0 ? path.Trim() : path[..dot], out cls)) return WBEM_E_INVALID_CLASS;
        if (dot < 0) return 0;

        var keys = new List<(string Name, string Value)>();
        int end = 0;
        for (var k = KeyRe().Match(path, dot + 1); k.Success; k = k.NextMatch())
        {
            keys.Add((k.Groups[1].Value, k.Groups[2].Success ? EscapeRe().Replace(k.Groups[2].Value, "$1") : k.Groups[3].Value.Trim()));
            end = k.Index + k.Length;
        }
        if (keys.Count == 0 || end != path.Length) return WBEM_E_INVALID_OBJECT_PATH;
        instance = cls.Instances.FirstOrDefault(i => keys.All(k =>
            string.Equals(WbemObject.Text(i.Props.GetValueOrDefault(k.Name)), k.Value, StringComparison.OrdinalIgnoreCase)));
        return instance is null ? WbemObject.WBEM_E_NOT_FOUND : 0;
    }

    public WbemObject ClassObject(WbemClass cls)
    {
        var props = new OrderedDictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in cls.Instances.SelectMany(i => i.Props.Keys)) props.TryAdd(name, null);
        return new WbemObject(this, cls, cls.Name, true, props);
    }
}
