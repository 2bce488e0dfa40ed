// STAND-IN for ole32.dll (Windows COM runtime), built as ole32.dll.so: not a rebuild of it.
// Exports the calls RenveTor.Management.Cim's WmiInterop imports, plus CoRegisterClassObject, through
// which the managed WMI stand-in (WmiStandIn) registers its IWbemLocator class factory for
// CoCreateInstance. COM initialisation and security have no effect here.
#include <cstdint>
#include <cstring>
#include <mutex>

typedef int32_t HRESULT;
struct GUID { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; };
struct IUnknown;
struct IUnknownVtbl
{
    HRESULT (*QueryInterface)(IUnknown*, const GUID*, void**);
    uint32_t (*AddRef)(IUnknown*);
    uint32_t (*Release)(IUnknown*);
    HRESULT (*CreateInstance)(IUnknown*, IUnknown*, const GUID*, void**); // IClassFactory only
};
struct IUnknown { IUnknownVtbl* v; };

static const GUID IID_IClassFactory = { 0x00000001, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const HRESULT S_OK = 0, S_FALSE = 1;
static const HRESULT E_INVALIDARG = (HRESULT)0x80070057, E_POINTER = (HRESULT)0x80004003;
static const HRESULT CLASS_E_NOAGGREGATION = (HRESULT)0x80040110, REGDB_E_CLASSNOTREG = (HRESULT)0x80040154;
static const HRESULT RPC_E_TOO_LATE = (HRESULT)0x80010119;

static std::mutex s_lock;
static struct { GUID clsid; IUnknown* unk; } s_classes[8];
static int s_classCount;
static bool s_securitySet;
static thread_local int t_initCount;

extern "C" {

HRESULT CoInitializeEx(void*, uint32_t) { return t_initCount++ == 0 ? S_OK : S_FALSE; }

HRESULT CoInitializeSecurity(void*, int32_t, void*, void*, uint32_t, uint32_t, void*, uint32_t, void*)
{
    std::lock_guard<std::mutex> g(s_lock);
    if (s_securitySet) return RPC_E_TOO_LATE;
    s_securitySet = true;
    return S_OK;
}

HRESULT CoSetProxyBlanket(IUnknown* proxy, uint32_t, uint32_t, void*, uint32_t, uint32_t, void*, uint32_t)
{
    return proxy ? S_OK : E_INVALIDARG;
}

HRESULT CoRegisterClassObject(const GUID* clsid, IUnknown* unk, uint32_t, uint32_t, uint32_t* cookie)
{
    if (!clsid || !unk || !cookie) return E_INVALIDARG;
    std::lock_guard<std::mutex> g(s_lock);
    if (s_classCount == 8) return E_INVALIDARG;
    unk->v->AddRef(unk);
    s_classes[s_classCount] = { *clsid, unk };
    *cookie = (uint32_t)++s_classCount;
    return S_OK;
}

HRESULT CoCreateInstance(const GUID* clsid, IUnknown* outer, uint32_t, const GUID* riid, void** ppv)
{
    if (!ppv) return E_POINTER;
    *ppv = nullptr;
    if (outer) return CLASS_E_NOAGGREGATION;
    IUnknown* unk = nullptr;
    {
        std::lock_guard<std::mutex> g(s_lock);
        // The latest registration of a class wins.
        for (int i = s_classCount - 1; i >= 0 && !unk; i--)
            if (memcmp(&s_classes[i].clsid, clsid, sizeof(GUID)) == 0) unk = s_classes[i].unk;
    }
    if (!unk) return REGDB_E_CLASSNOTREG;
    IUnknown* factory = nullptr;
    HRESULT hr = unk->v->QueryInterface(unk, &IID_IClassFactory, (void**)&factory);
    if (hr < 0) return hr;
    hr = factory->v->CreateInstance(factory, nullptr, riid, ppv);
    factory->v->Release(factory);
    return hr;
}

}
