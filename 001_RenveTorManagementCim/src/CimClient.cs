using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using RenveTor.Shared;

namespace RenveTor.Management.Cim;

/// <summary>
/// Client CIM/WMI natif basé sur l'interface COM <c>IWbemServices</c>.
/// Architecture :
/// <list type="bullet">
///   <item><description><c>IWbemLocator.ConnectServer</c> obtient <c>IWbemServices</c>.</description></item>
///   <item><description>Les appels COM bloquants sont bornés par une échéance optionnelle (<c>RunWithDeadline</c>), exécutés sur un thread dédié.</description></item>
///   <item><description><c>psUnk</c> rendus par COM sont wrappés immédiatement (RCW). Les RCW se libèrent via le GC ; pas de double-free manuel.</description></item>
/// </list>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CimClient : IDisposable
{
    private const string WqlDialect = "WQL";

    /// <summary>
    /// Resolved once per process from the runtime settings; later changes to the setting do not
    /// affect clients already running.
    /// </summary>
    private static readonly TimeSpan DefaultLocalTimeout = ResolveDefaultLocalTimeout();

    private readonly IWbemServices _services;
    private readonly string _namespaceName;
    private readonly TimeSpan? _operationTimeout;
    private readonly ProxyWindowsCredential? _credential;

    private CimClient(IWbemServices services, string namespaceName, TimeSpan? operationTimeout, ProxyWindowsCredential? credential = null)
    {
        _services = services;
        _namespaceName = namespaceName;
        _operationTimeout = operationTimeout;
        _credential = credential;
    }

    private static TimeSpan ResolveDefaultLocalTimeout()
    {
        string? raw = WindowsRuntimeSettings.GetString("Plugins", "RWS_CIM_TIMEOUT_MS", "CimTimeoutMs");
        if (!string.IsNullOrWhiteSpace(raw) && int.TryParse(raw, out int ms))
        {
            // A positive value becomes the limit, e.g. "30000" gives 30 s; zero or a negative
            // value disables the limit. Text that does not parse falls through to the 60 s
            // default.
            return ms > 0 ? TimeSpan.FromMilliseconds(ms) : Timeout.InfiniteTimeSpan;
        }

        return TimeSpan.FromSeconds(60);
    }

    public static CimClient Local(string namespaceName)
        => Local(namespaceName, DefaultLocalTimeout);

    public static CimClient Local(string namespaceName, TimeSpan? operationTimeout)
    {
        // COM security has to be set up before the locator is created and the first proxy is
        // obtained.
        WmiInterop.EnsureComSecurity();

        var locator = WmiInterop.CreateInstance<IWbemLocator>(WmiInterop.CLSID_WbemLocator);

        // ConnectServer borné par l'échéance ; si l'appel est abandonné, le pointeur
        // rendu plus tard est libéré par ReleaseAbandonedComPtr.
        nint psServices = RunWithDeadline(() =>
        {
            WmiInterop.Check(locator.ConnectServer(namespaceName, null, null, null, 0, null, 0, out nint ps),
                $"IWbemLocator.ConnectServer({namespaceName})");
            return ps;
        }, operationTimeout, $"ConnectServer({namespaceName})", ReleaseAbandonedComPtr);

        // The raw pointer is wrapped at once so that its lifetime belongs to the RCW from here on.
        IWbemServices services = WmiInterop.Wrap<IWbemServices>(psServices)
            ?? throw new InvalidOperationException("ConnectServer a renvoyé un IWbemServices nul.");
        // Failure to set the proxy blanket is swallowed, so the client is still returned with the
        // default blanket.
        SetLocalProxyBlanket(services);

        return new CimClient(services, namespaceName, operationTimeout);
    }

    public static CimClient Remote(string namespaceName, string computerName, TimeSpan? timeout = null)
        => Remote(namespaceName, computerName, timeout, credential: null);

    /// <summary>
    /// CIM sur un hôte distant (RPC_C_AUTHN_LEVEL_PKT_PRIVACY + RPC_C_IMP_LEVEL_IMPERSONATE).
    /// Si <paramref name="credential"/> est null, l'identité du processus courant est utilisée.
    /// </summary>
    public static CimClient Remote(string namespaceName, string computerName, TimeSpan? timeout, ProxyWindowsCredential? credential)
    {
        if (string.IsNullOrWhiteSpace(computerName))
        {
            throw new ArgumentException("computerName requis.", nameof(computerName));
        }

        computerName = computerName.Trim();
        // Only these three spellings count as local. Any other name for this machine, including
        // its own host name, goes through the remote path with a UNC resource.
        bool local = computerName.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                  || computerName.Equals(".", StringComparison.Ordinal)
                  || computerName == "127.0.0.1";

        WmiInterop.EnsureComSecurity();

        var locator = WmiInterop.CreateInstance<IWbemLocator>(WmiInterop.CLSID_WbemLocator);

        // Remote resource shape : "\\HOST\root\cimv2". Local : "root\cimv2".
        string resource = local ? namespaceName : $"\\\\{computerName}\\{namespaceName}";

        // Si credential est fourni, on le convertit en (user, password) au format DOM\user.
        string? user = null, password = null;
        // A null credential sends null user and password, so ConnectServer uses the identity of
        // the current process.
        if (credential is not null)
        {
            user = string.IsNullOrWhiteSpace(credential.Domain)
                ? credential.UserName
                : $"{credential.Domain}\\{credential.UserName}";
            password = credential.Password;
        }

        nint pUnk = RunWithDeadline(() =>
        {
            WmiInterop.Check(locator.ConnectServer(resource, user, password, null, 0, null, 0, out nint ps),
                $"IWbemLocator.ConnectServer({resource})");
            return ps;
        }, timeout, $"ConnectServer({resource})", ReleaseAbandonedComPtr);

        IWbemServices services = WmiInterop.Wrap<IWbemServices>(pUnk)
            ?? throw new InvalidOperationException("ConnectServer a renvoyé un IWbemServices nul.");
        // Credentials are still passed to ConnectServer for a local name, but the local blanket is
        // applied.
        if (local) SetLocalProxyBlanket(services);
        else SetRemoteProxyBlanket(services, credential);

        return new CimClient(services, namespaceName, timeout, local ? null : credential);
    }

    public CimRows Query(string wql)
    {
        WmiInterop.EnsureComInit();
        var rows = new List<CimRow>();
        // The enumeration runs on the calling thread, and its time limit comes from
        // EnumerateQuery's per-call budget rather than from RunWithDeadline.
        foreach (var obj in EnumerateQuery(wql))
        {
            try
            {
                // A row that throws while being materialised is dropped, so Count may be lower
                // than the number of instances returned.
                rows.Add(CimRow.FromObject(obj));
            }
            catch (Exception)
            {
                // Instance illisible : ignorée.
            }
        }

        return new CimRows(rows);
    }

    /// <summary>
    /// Exécute <paramref name="wql"/> et renvoie la première instance, ou null si aucune.
    /// </summary>
    public CimRow? First(string wql)
    {
        WmiInterop.EnsureComInit();
        // Only the first instance is read. Unlike Query, an exception from FromObject is not
        // caught here and reaches the caller.
        foreach (var one in EnumerateQuery(wql))
        {
            return CimRow.FromObject(one);
        }
        return null;
    }

    public CimMethodCallResult Invoke(CimRow instance, string methodName, IDictionary<string, object?>? parameters = null)
    {
        WmiInterop.EnsureComInit();
        // Only rows built by FromObject keep the object. Embedded rows and disposed rows have null
        // here and are rejected.
        var obj = instance.Object
            ?? throw new InvalidOperationException("CimRow.Invoke requiert une instance issue de Query/First (instance imbriquée non supportée).");
        string path = instance.Path;
        if (string.IsNullOrEmpty(path))
        {
            throw new InvalidOperationException("CimRow sans __PATH : ExecMethod impossible.");
        }

        return InvokeCore(path, obj, methodName, parameters);
    }

    public CimMethodCallResult InvokeClassMethod(string className, string methodName, IDictionary<string, object?>? parameters = null)
    {
        WmiInterop.EnsureComInit();
        nint pUnk = RunWithDeadline(() =>
        {
            // The class definition is fetched because the in-parameter signature is read from it
            // by GetMethod.
            WmiInterop.Check(_services.GetObject(className, 0, 0, out nint ps, 0), $"IWbemServices.GetObject({className})");
            return ps;
        }, _operationTimeout, $"GetObject({className})", ReleaseAbandonedComPtr);
        var obj = WmiInterop.Wrap<IWbemClassObject>(pUnk)
            ?? throw new InvalidOperationException($"GetObject({className}) a renvoyé un objet nul.");
        return InvokeCore(className, obj, methodName, parameters);
    }

    public void Delete(CimRow instance)
    {
        WmiInterop.EnsureComInit();
        string path = instance.Path;
        if (string.IsNullOrEmpty(path))
        {
            throw new InvalidOperationException("CimRow sans __PATH : DeleteInstance impossible.");
        }

        // This call is not bounded by _operationTimeout and can block for as long as COM takes.
        WmiInterop.Check(_services.DeleteInstance(path, 0, 0, 0), $"IWbemServices.DeleteInstance({path})");
    }

    public void Dispose()
    {
        // No-op explicite : le RCW IWbemServices est libéré par le GC.
    }

    #region Helpers

    // Exécute l'action sous une échéance : sans échéance positive, appel direct ; sinon
    // sur un thread dédié. En cas de dépassement, le résultat tardif éventuel est confié
    // à onAbandonedResult puis une TimeoutException est levée.
    private static T RunWithDeadline<T>(Func<T> action, TimeSpan? timeout, string opName, Action<T>? onAbandonedResult = null)
    {
        // A null, zero, negative or infinite timeout runs the action inline on the caller's
        // thread, with no dedicated thread.
        if (timeout is not { } deadline || deadline <= TimeSpan.Zero || deadline == Timeout.InfiniteTimeSpan)
        {
            WmiInterop.EnsureComInit();
            return action();
        }

        // Continuations run asynchronously so that the abandon handler and the waiting caller
        // never run on the worker thread inside TrySetResult.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                WmiInterop.EnsureComInit();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
                return;
            }

            try
            {
                tcs.TrySetResult(action());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            // The thread is a background thread, so a COM call that hangs does not keep the
            // process alive at exit.
            IsBackground = true,
            Name = "cim-deadline",
        };
        worker.Start();

        // The caller's thread blocks here. Once the deadline passes, the worker keeps running and
        // its result is handed to onAbandonedResult.
        if (Task.WhenAny(tcs.Task, Task.Delay(deadline)).GetAwaiter().GetResult() == tcs.Task)
        {
            return tcs.Task.GetAwaiter().GetResult();
        }

        if (onAbandonedResult is not null)
        {
            tcs.Task.ContinueWith(static (task, state) =>
            {
                // Only a completed result is handed over. A late exception is left on the task and
                // is never observed.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    ((Action<T>)state!)(task.Result);
                }
            }, onAbandonedResult, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        throw new TimeoutException($"cim_timeout: {opName} a dépassé {deadline.TotalMilliseconds:0} ms.");
    }

    private static void ReleaseAbandonedComPtr(nint ptr)
    {
        // Zero means COM returned no interface, so there is no reference to release.
        if (ptr != 0)
        {
            try
            {
                Marshal.Release(ptr);
            }
            catch
            {
                // Libération best-effort.
            }
        }
    }

    // Énumération : IEnumWbemClassObject.Next() un objet à la fois. Avec une échéance,
    // chaque appel attend au plus 1 s et le cumul des attentes est borné par le budget total.
    private IEnumerable<IWbemClassObject> EnumerateQuery(string wql)
    {
        const int queryFlags = WmiInterop.WBEM_FLAG_FORWARD_ONLY | WmiInterop.WBEM_FLAG_RETURN_IMMEDIATELY;

        WmiInterop.Check(_services.ExecQuery(WqlDialect, wql, queryFlags, 0, out nint enumPtr), $"IWbemServices.ExecQuery({wql})");

        var enumResult = WmiInterop.Wrap<IEnumWbemClassObject>(enumPtr)
            ?? throw new InvalidOperationException("ExecQuery a renvoyé un énumérateur nul.");
        // The enumerator is a proxy of its own: with explicit credentials it needs their blanket too.
        if (_credential is not null) SetRemoteProxyBlanket(enumResult, _credential);

        const int wbemE_InvalidClass = unchecked((int)0x80041010);

        bool bounded = _operationTimeout is { } limit && limit > TimeSpan.Zero;
        // Each Next call waits at most 1 s, so a 250 ms limit gives 250 ms calls and a 5 s limit
        // gives calls of 1000 ms.
        int perCallTimeout = bounded ? (int)Math.Min(_operationTimeout!.Value.TotalMilliseconds, 1000d) : -1;
        // The budget counts only the waits that timed out. Time spent on calls that returned
        // objects is not added, so the real duration can be longer than the limit.
        long budgetMs = bounded ? (long)_operationTimeout!.Value.TotalMilliseconds : long.MaxValue;
        long elapsedMs = 0;

        var buffer = new nint[1];
        while (true)
        {
            int hr = enumResult.Next(perCallTimeout, 1u, buffer, out uint returned);

            if (hr == WmiInterop.WBEM_S_TIMEDOUT)
            {
                // The full per-call wait is added for each timeout, e.g. a 5 s budget is used up
                // after 5 timed-out calls of 1000 ms.
                elapsedMs += perCallTimeout;
                if (elapsedMs < budgetMs)
                {
                    continue;
                }

                throw new TimeoutException($"cim_timeout: en.Next({wql}) a dépassé {budgetMs} ms (budget total).");
            }

            // A failed HRESULT is thrown, so an error (access denied, a dropped connection) is not
            // taken for the end of the results; only a class this machine lacks gives no rows.
            if (hr < 0 && hr != wbemE_InvalidClass)
                WmiInterop.Check(hr, $"IEnumWbemClassObject.Next({wql})");
            if (hr < 0 || returned == 0 || buffer[0] == 0)
            {
                yield break;
            }

            var obj = WmiInterop.Wrap<IWbemClassObject>(buffer[0]);
            // The slot is cleared so that a stale pointer is never wrapped a second time if the
            // next call returns nothing.
            buffer[0] = 0;
            if (obj != null)
            {
                yield return obj;
            }
        }
    }

    private CimMethodCallResult InvokeCore(string objectPath, IWbemClassObject classObj, string methodName, IDictionary<string, object?>? parameters)
    {
        nint psIn = 0;
        IWbemClassObject? instance = null;
        // With no parameters, psIn stays 0 and ExecMethod receives no in-parameter object.
        if (parameters is not null && parameters.Count > 0)
        {
            // GetMethod retourne (pSignature, ppFree). On libère ppFree juste après l'appel.
            int rcGm = classObj.GetMethod(methodName, 0, out nint pSignature, out nint ppFree);
            // ppFree is released even when GetMethod failed, before Check throws, so that it
            // cannot leak.
            if (ppFree != 0)
            {
                Marshal.Release(ppFree);
            }

            WmiInterop.Check(rcGm, $"IWbemClassObject.GetMethod({methodName})");

            if (WmiInterop.Wrap<IWbemClassObject>(pSignature) is { } sig)
            {
                WmiInterop.Check(sig.SpawnInstance(0, out psIn), $"SpawnInstance({methodName} in-params)");
                instance = WmiInterop.Wrap<IWbemClassObject>(psIn);
                if (instance is not null)
                {
                    foreach (var (name, value) in parameters)
                    {
                        var v = VariantConvert.FromObject(value);
                        try
                        {
                            // A parameter name or type that is not accepted fails the call.
                            WmiInterop.Check(instance.Put(name, 0, in v, 0), $"IWbemClassObject.Put({methodName}.{name})");
                        }
                        finally
                        {
                            WmiInterop.VariantClear(ref v);
                        }
                    }
                }
            }
        }

        // Wrap gave the SpawnInstance reference to instance, so the action takes one of its own
        // for the release below.
        if (psIn != 0) Marshal.AddRef(psIn);
        nint psOut = RunWithDeadline(() =>
        {
            try
            {
                WmiInterop.Check(_services.ExecMethod(objectPath, methodName, 0, 0, psIn, out nint pOut, 0),
                    $"IWbemServices.ExecMethod({objectPath}.{methodName})");
                return pOut;
            }
            finally
            {
                // psIn is released inside the action, so the release happens on whichever thread
                // ran ExecMethod, including a worker whose result was abandoned.
                if (psIn != 0)
                {
                    Marshal.Release(psIn);
                }
            }
        }, _operationTimeout, $"ExecMethod({objectPath}.{methodName})", ReleaseAbandonedComPtr);

        // GC underlying instance stays alive until the result is consumed.
        GC.KeepAlive(instance);

        // A null out-pointer yields an empty result whose ReturnValue is 0.
        return CimMethodCallResult.From(WmiInterop.Wrap<IWbemClassObject>(psOut));
    }

    private static void SetLocalProxyBlanket(IWbemServices services)
    {
        // On extrait l'IUnknown du wrapper managed pour lui passer CoSetProxyBlanket,
        // puis on le libère (le wrapper managed conserve sa ref originale).
        try
        {
            // The COM interface pointer obtained here holds its own reference, which the finally
            // block gives back.
            nint punk = WmiInterop.ComWrappers.GetOrCreateComInterfaceForObject(services, CreateComInterfaceFlags.None);
            try
            {
                WmiInterop.CoSetProxyBlanket(punk, RPC_C_AUTHN_WINNT, RPC_C_AUTHZ_NONE, 0, RPC_C_AUTHN_LEVEL_PKT_PRIVACY, RPC_C_IMP_LEVEL_IMPERSONATE, 0, EOAC_NONE);
            }
            finally
            {
                Marshal.Release(punk);
            }
        }
        catch
        {
            // Échec non bloquant.
        }
    }

    private static unsafe void SetRemoteProxyBlanket<T>(T proxy, ProxyWindowsCredential? credential)
        where T : class
    {
        // RPC_C_AUTHN_WINNT + RPC_C_AUTHN_LEVEL_PKT_PRIVACY (6) + RPC_C_IMP_LEVEL_IMPERSONATE (3), on the
        // native interface pointer the wrapper calls through, with the credential as identity when
        // one is given (COM keeps no pointer to it). A failure is thrown.
        nint punk = (nint)((IUnmanagedVirtualMethodTableProvider)proxy).GetVirtualMethodTableInfoForKey(typeof(T)).ThisPointer;
        fixed (char* user = credential?.UserName, domain = credential?.Domain, password = credential?.Password)
        {
            var identity = new CoAuthIdentity
            {
                User = user, UserLength = credential?.UserName.Length ?? 0,
                Domain = domain, DomainLength = credential?.Domain?.Length ?? 0,
                Password = password, PasswordLength = credential?.Password.Length ?? 0,
                Flags = SEC_WINNT_AUTH_IDENTITY_UNICODE,
            };
            WmiInterop.Check(WmiInterop.CoSetProxyBlanket(punk, RPC_C_AUTHN_WINNT, RPC_C_AUTHZ_NONE, 0, RPC_C_AUTHN_LEVEL_PKT_PRIVACY,
                RPC_C_IMP_LEVEL_IMPERSONATE, credential is null ? 0 : (nint)(&identity), EOAC_NONE), "CoSetProxyBlanket");
        }
    }

    /// <summary>COAUTHIDENTITY (SEC_WINNT_AUTH_IDENTITY_W): the identity of a proxy blanket.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CoAuthIdentity
    {
        public char* User;
        public int UserLength;
        public char* Domain;
        public int DomainLength;
        public char* Password;
        public int PasswordLength;
        public int Flags;
    }

    private const int RPC_C_AUTHN_WINNT = 10;
    private const int RPC_C_AUTHZ_NONE = 0;
    private const int RPC_C_AUTHN_LEVEL_PKT_PRIVACY = 6;
    private const int RPC_C_IMP_LEVEL_IMPERSONATE = 3;
    private const uint EOAC_NONE = 0u;
    private const int SEC_WINNT_AUTH_IDENTITY_UNICODE = 2;

    #endregion
}
