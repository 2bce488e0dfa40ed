#if WINDOWS
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using System.Threading;

#pragma warning disable CA1416 // plateforme Windows (la classe entière est Windows)

namespace RenveTor.Agent.Shadow;

/// <summary>
/// Pilotage déclaratif de l’écran de connexion (ex-NLA) : au lieu de simuler des clics souris à des
/// coordonnées en dur (fragile : UAC, cartes écran multiples…), on énumère les champs logon via
/// <b>UI Automation</b> (<c>IUIAutomation</c>, COM intégré à Windows — pas de NuGet),
/// puis on saisit user/mdp/Submit via SetFocus + SendInput scancode (chemin existant).
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class LogonUiaDriver
{
    // ---------- Métadonnées ----------
    private sealed record UiaNode(
        IUIAutomationElement El,
        int ControlType,
        string Name,
        bool IsPassword
    );

    // UIA ControlTypeIds usuels (stables).
    private const int UIA_ButtonControlTypeId = 50000;
    private const int UIA_EditControlTypeId = 50004;

    // Interface invoke (bouton "Other user" / "Envoyer").
    private const int UIA_InvokePatternId = 10000;

    // TreeScope = Subtree ⇒ énumère tout le sous-arbre du desktop courant.
    private const int TreeScope_Subtree = 7;

    // SendInput pattern fallback (VK_TAB/VK_RETURN) si Submit non invocable.
    private const ushort VK_TAB = 0x09;
    private const ushort VK_RETURN = 0x0D;

    // Limite anti-explosion (desktops complexes / erreurs COM).
    private const int MaxElements = 250;

    /// <summary>
    /// Détecte les champs logon et saisit l’utilisateur (optionnel), le mot de passe (via <paramref name="typeUnicode"/> +
    /// <paramref name="pressVk"/>), puis invoque Submit (ou VK_RETURN si pas de Submit).
    /// Retourne Unavailable si UIA ne trouve rien d’exploitable (=> l’appelant garde le chemin clic-souris).
    /// </summary>
    public static LogonUiaOutcome TryDriveLogon(
        string typedUser,
        string password,
        Action<string> typeUnicode,   // saisie texte Unicode (SendInput / scancodes côté appelant)
        Action<ushort> pressVk,       // VK non-char (Tab) côté appelant
        Action<string>? trace)
    {
        if (!OperatingSystem.IsWindows())
            return LogonUiaOutcome.Unavailable;

        // COM initialisé en MTA pour ce thread ; les appels UIA sont synchrones sur ce thread.
        bool coInitialized = false;
        int hr = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
        if (hr == S_OK || hr == S_FALSE)
            coInitialized = true;

        try
        {
            var uia = CreateUiaInstance();
            if (uia is null)
            {
                trace?.Invoke("uia_create_failed");
                return LogonUiaOutcome.Unavailable;
            }

            var els = Enumerate(uia, trace);
            if (els.Count == 0)
            {
                trace?.Invoke("uia_no_elements");
                return LogonUiaOutcome.Unavailable;
            }

            var (userEdit, pwdEdit) = FindFields(els);

            // "Other user" / "Autre utilisateur" si pas de champ user visible et qu’on en a un à taper.
            if (userEdit is null && !string.IsNullOrEmpty(typedUser))
            {
                var other = FindByName(els, OtherUserKeywords);
                if (other is not null)
                {
                    trace?.Invoke("uia_other_user_click");
                    InvokeOrFocus(other);
                    Thread.Sleep(800); // révèle le champ user
                    els = Enumerate(uia, trace);
                    (userEdit, pwdEdit) = FindFields(els);
                }
            }

            if (userEdit is null && pwdEdit is null)
            {
                trace?.Invoke("uia_no_fields");
                return LogonUiaOutcome.NoFields;
            }

            // Saisie utilisateur
            if (userEdit is not null && !string.IsNullOrEmpty(typedUser))
            {
                if (TrySetFocus(userEdit))
                    Thread.Sleep(80);
                typeUnicode(typedUser);
                trace?.Invoke("uia_typed_user");
            }

            // Saisie mot de passe
            if (pwdEdit is not null)
            {
                if (TrySetFocus(pwdEdit))
                    Thread.Sleep(80);
                if (!string.IsNullOrEmpty(password))
                    typeUnicode(password);
                trace?.Invoke("uia_typed_pwd");
            }
            else if (userEdit is not null)
            {
                // Champ user visible sans champ mdp (2-étapes) : Tab puis mdp.
                pressVk(VK_TAB);
                Thread.Sleep(120);
                if (!string.IsNullOrEmpty(password))
                    typeUnicode(password);
                trace?.Invoke("uia_typed_pwd_after_tab");
            }

            // Submit via Invoke d’abord.
            var submit = FindByName(els, SubmitKeywords, onlyControlType: UIA_ButtonControlTypeId);
            if (submit is not null && InvokeOnly(submit))
            {
                trace?.Invoke("uia_submit_invoke");
            }
            else
            {
                pressVk(VK_RETURN);
            }

            return LogonUiaOutcome.Driven;
        }
        catch (Exception ex)
        {
            trace?.Invoke("uia_exception:" + ex.GetType().Name);
            return LogonUiaOutcome.Unavailable;
        }
        finally
        {
            if (coInitialized)
            {
                try
                {
                    CoUninitialize();
                }
                catch
                {
                }
            }
        }
    }

    // ---------- Énumération / filtres ----------
    private static (UiaNode? User, UiaNode? Pwd) FindFields(List<UiaNode> els)
    {
        UiaNode? user = null, pwd = null;
        foreach (var n in els)
        {
            if (n.ControlType != UIA_EditControlTypeId)
                continue;
            if (n.IsPassword)
            {
                pwd ??= n;
                continue;
            }
            user ??= n; // premier edit non-password comme champ user
        }
        return (user, pwd);
    }

    private static UiaNode? FindByName(List<UiaNode> els, string[] keywords, int? onlyControlType = null)
    {
        foreach (var n in els)
        {
            if (onlyControlType is int ct && n.ControlType != ct)
                continue;
            var nm = n.Name;
            if (string.IsNullOrEmpty(nm))
                continue;
            var lower = nm.ToLowerInvariant();
            foreach (var k in keywords)
            {
                if (lower.Contains(k))
                    return n;
            }
        }
        return null;
    }

    private static List<UiaNode> Enumerate(IUIAutomation uia, Action<string>? trace)
    {
        var result = new List<UiaNode>();
        try
        {
            if (uia.GetRootElement(out var root) < 0 || root is null)
                return result;
            if (uia.CreateTrueCondition(out var cond) < 0 || cond is null)
                return result;
            if (root.FindAll(TreeScope_Subtree, cond, out var arr) < 0 || arr is null)
                return result;
            if (arr.get_Length(out var len) < 0)
                return result;
            for (int i = 0; i < len && result.Count < MaxElements; i++)
            {
                try
                {
                    if (arr.GetElement(i, out var el) < 0 || el is null)
                        continue;
                    if (el.get_CurrentControlType(out int ct) < 0)
                        continue;

                    if (ct != UIA_EditControlTypeId && ct != UIA_ButtonControlTypeId)
                        continue;

                    el.get_CurrentIsOffscreen(out int isOff);
                    if (isOff != 0)
                        continue;

                    string name = "";
                    if (el.get_CurrentName(out var nm) >= 0 && !string.IsNullOrWhiteSpace(nm))
                        name = nm;
                    bool isPwd = false;
                    if (el.get_CurrentIsPassword(out var ip) >= 0)
                        isPwd = ip != 0;

                    result.Add(new UiaNode(el, ct, name, isPwd));
                }
                catch
                {
                    // élément stale / brouillon : on ignore
                }
            }
        }
        catch (Exception ex)
        {
            trace?.Invoke("uia_enum_exception:" + ex.GetType().Name);
        }
        return result;
    }

    private static bool TrySetFocus(UiaNode n)
    {
        try
        {
            return n.El.SetFocus() >= 0;
        }
        catch { return false; }
    }

    private static void InvokeOrFocus(UiaNode n)
    {
        if (InvokeOnly(n))
            return;
        TrySetFocus(n);
    }

    private static bool InvokeOnly(UiaNode n)
    {
        try
        {
            int hr = n.El.GetCurrentPattern(UIA_InvokePatternId, out nint p);
            if (hr < 0 || p == 0)
                return false;
            try
            {
                var w = ComWrappers.GetOrCreateObjectForComInstance(p, CreateObjectFlags.None) as IUIAutomationInvokePattern;
                if (w is not null)
                {
                    w.Invoke();
                    return true;
                }
                return false;
            }
            finally
            {
                Marshal.Release(p);
            }
        }
        catch { return false; }
    }

    // ---------- COM plumbing (CA1416 supprimé en cours de fichier) ----------
    private static readonly StrategyBasedComWrappers ComWrappers = new();
    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-c000-000000000046");
    private static readonly Guid CLSID_CUIAutomation8 = new("e22ad333-b25f-460c-83d0-0581107395c9");
    private static readonly Guid CLSID_CUIAutomation = new("ff48dba4-60ef-4201-aa87-54103eef594e");

    private static readonly string[] OtherUserKeywords = ["autre utilisateur", "other user", "otheruser"];
    private static readonly string[] SubmitKeywords = ["envoyer", "submit", "se connecter", "sign in", "connexion", "ouvrir une session"];

    // ---------- CoInitializeEx / CoUninitialize ----------
    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint pvReserved, uint dwCoInit);

    private const uint COINIT_MULTITHREADED = 0;
    private const int S_OK = 0;
    private const int S_FALSE = 1; // déjà init dans ce thread

    [LibraryImport("ole32.dll")]
    private static partial void CoUninitialize();

    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid rclsid, nint pUnkOuter, int dwClsContext, in Guid riid, out nint ppv);

    private static IUIAutomation? CreateUiaInstance()
    {
        foreach (var clsid in new[] { CLSID_CUIAutomation8, CLSID_CUIAutomation })
        {
            nint obj = 0;
            try
            {
                int hr = CoCreateInstance(in clsid, 0, CLSCTX_INPROC_SERVER, in IID_IUnknown, out obj);
                if (hr < 0 || obj == 0)
                    continue;
                var wrapper = ComWrappers.GetOrCreateObjectForComInstance(obj, CreateObjectFlags.None) as IUIAutomation;
                if (wrapper is not null)
                    return wrapper;
            }
            catch
            {
                // try next
            }
            finally
            {
                if (obj != 0)
                    Marshal.Release(obj);
            }
        }
        return null;
    }

    private const int CLSCTX_INPROC_SERVER = 1;

    // ---------- COM interfaces ----------

    [GeneratedComInterface, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix", Justification = "IUIAutomation est le nom Microsoft canonique; renommer trahirait l'intention.")]
    internal partial interface IUIAutomation
    {
        [PreserveSig] int CompareElements(nint el1, nint el2, out int areSame);
        [PreserveSig] int CompareRuntimeIds(nint rt1, nint rt2, out int areSame);
        [PreserveSig] int GetRootElement(out IUIAutomationElement root);
        [PreserveSig] int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
        [PreserveSig] int ElementFromPoint(tagPOINT pt, out IUIAutomationElement element);
        [PreserveSig] int GetFocusedElement(out IUIAutomationElement element);
        [PreserveSig] int GetRootElementBuildCache(nint cacheRequest, out IUIAutomationElement root);
        [PreserveSig] int ElementFromHandleBuildCache(nint hwnd, nint cacheRequest, out IUIAutomationElement element);
        [PreserveSig] int ElementFromPointBuildCache(tagPOINT pt, nint cacheRequest, out IUIAutomationElement element);
        [PreserveSig] int GetFocusedElementBuildCache(nint cacheRequest, out IUIAutomationElement element);
        [PreserveSig] int CreateTreeWalker(nint pCondition, out nint walker);
        [PreserveSig] int get_ControlViewWalker(out nint walker);
        [PreserveSig] int get_ContentViewWalker(out nint walker);
        [PreserveSig] int get_RawViewWalker(out nint walker);
        [PreserveSig] int get_RawViewCondition(out nint condition);
        [PreserveSig] int get_ControlViewCondition(out nint condition);
        [PreserveSig] int get_ContentViewCondition(out nint condition);
        [PreserveSig] int CreateCacheRequest(out nint cacheRequest);
        [PreserveSig] int CreateTrueCondition(out IUIAutomationCondition condition);
    }

    [GeneratedComInterface, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix", Justification = "IUIAutomation* est le nom Microsoft canonique; renommer trahirait l'intention.")]
    internal partial interface IUIAutomationElement
    {
        [PreserveSig] int SetFocus();
        [PreserveSig]
        int GetRuntimeId(out nint runtimeId);
        [PreserveSig]
        int FindFirst(int scope, IUIAutomationCondition condition, out IUIAutomationElement found);
        [PreserveSig]
        int FindAll(int scope, IUIAutomationCondition condition, out IUIAutomationElementArray found);
        [PreserveSig]
        int FindFirstBuildCache(int scope, IUIAutomationCondition condition, nint cacheRequest, out IUIAutomationElement found);
        [PreserveSig]
        int FindAllBuildCache(int scope, IUIAutomationCondition condition, nint cacheRequest, out IUIAutomationElementArray found);
        [PreserveSig] int BuildUpdatedCache(nint cacheRequest, out IUIAutomationElement updatedElement);
        [PreserveSig] int GetCurrentPropertyValue(int propertyId, nint pRetVal);
        [PreserveSig] int GetCurrentPropertyValueEx(int propertyId, int ignoreDefaultValue, nint pRetVal);
        [PreserveSig] int GetCachedPropertyValue(int propertyId, nint pRetVal);
        [PreserveSig] int GetCachedPropertyValueEx(int propertyId, int ignoreDefaultValue, nint pRetVal);
        [PreserveSig] int GetCurrentPatternAs(int patternId, in Guid riid, out nint pattern);
        [PreserveSig] int GetCachedPatternAs(int patternId, in Guid riid, out nint pattern);
        [PreserveSig] int GetCurrentPattern(int patternId, out nint pattern);
        [PreserveSig] int GetCachedPattern(int patternId, out nint pattern);
        [PreserveSig] int GetCachedParent(out IUIAutomationElement parent);
        [PreserveSig] int GetCachedChildren(out IUIAutomationElementArray children);
        [PreserveSig] int get_CurrentProcessId(out int retVal);
        [PreserveSig] int get_CurrentControlType(out int retVal);
        [PreserveSig] int get_CurrentLocalizedControlType([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentName([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentAcceleratorKey([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentAccessKey([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentHasKeyboardFocus(out int retVal);
        [PreserveSig] int get_CurrentIsKeyboardFocusable(out int retVal);
        [PreserveSig] int get_CurrentIsEnabled(out int retVal);
        [PreserveSig] int get_CurrentAutomationId([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentClassName([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentHelpText([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentCulture(out int retVal);
        [PreserveSig] int get_CurrentIsControlElement(out int retVal);
        [PreserveSig] int get_CurrentIsContentElement(out int retVal);
        [PreserveSig] int get_CurrentIsPassword(out int retVal);
        [PreserveSig] int get_CurrentNativeWindowHandle(out nint retVal);
        [PreserveSig] int get_CurrentItemType([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentIsOffscreen(out int retVal);
        [PreserveSig] int get_CurrentOrientation(out int retVal);
        [PreserveSig] int get_CurrentFrameworkId([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentIsRequiredForForm(out int retVal);
        [PreserveSig] int get_CurrentItemStatus([MarshalAs(UnmanagedType.BStr)] out string retVal);
        [PreserveSig] int get_CurrentBoundingRectangle(out tagRECT retVal);
    }

    [GeneratedComInterface, Guid("14314595-b4bc-4055-95f2-58f2e42c9855")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix", Justification = "IUIAutomationElementArray est le nom Microsoft canonique.")]
    internal partial interface IUIAutomationElementArray
    {
        [PreserveSig] int get_Length(out int length);
        [PreserveSig] int GetElement(int index, out IUIAutomationElement element);
    }

    [GeneratedComInterface, Guid("fb8b03af-3bdf-48d4-bd36-1a65793be168")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1711:Identifiers should not have incorrect suffix", Justification = "IUIAutomationInvokePattern est le nom Microsoft canonique.")]
    internal partial interface IUIAutomationInvokePattern
    {
        [PreserveSig] int Invoke();
    }

    internal struct tagPOINT { public int x; public int y; }
    internal struct tagRECT { public int left; public int top; public int right; public int bottom; }

    internal enum LogonUiaOutcome
    {
        Unavailable = 0,
        NoFields = 1,
        Driven = 2,
    }
}
#endif
