// STAND-IN for oleaut32.dll (Windows OLE automation: BSTR, VARIANT, SAFEARRAY), built as
// oleaut32.dll.so: not a rebuild of it. Exports the calls RenveTor.Management.Cim's WmiInterop imports,
// plus SafeArrayCreateVector/SafeArrayPutElement with which the managed WMI stand-in builds arrays.
// A BSTR has .NET's own layout (Marshal.AllocBSTR on Unix): a malloc'ed block whose first
// sizeof(void*) bytes end with the 4-byte byte length, then the UTF-16 text and a 2-byte NUL; the
// BSTR points at the text. So SysFreeString frees what Marshal allocated, and Marshal what it gets.
// Only one-dimensional safearrays of VT_BSTR, VT_UNKNOWN and plain scalars are made.
#include <cstdint>
#include <cstdlib>
#include <cstring>

typedef int32_t HRESULT;
typedef char16_t* BSTR;
struct IUnknown;
struct IUnknownVtbl { void* QueryInterface; uint32_t (*AddRef)(IUnknown*); uint32_t (*Release)(IUnknown*); };
struct IUnknown { IUnknownVtbl* v; };

// The VARIANT as RenveTor.Management.Cim declares it: vt, three reserved words, an 8-byte value.
struct VARIANT { uint16_t vt, r1, r2, r3; union { BSTR bstr; IUnknown* unk; struct SAFEARRAY* parray; int64_t ll; }; };
struct SAFEARRAYBOUND { uint32_t cElements; int32_t lLbound; };
struct SAFEARRAY { uint16_t cDims, fFeatures; uint32_t cbElements, cLocks; void* pvData; SAFEARRAYBOUND rgsabound[1]; };

enum : uint16_t { VT_EMPTY = 0, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5, VT_BSTR = 8, VT_DISPATCH = 9,
    VT_BOOL = 11, VT_UNKNOWN = 13, VT_I1 = 16, VT_UI1 = 17, VT_UI2 = 18, VT_UI4 = 19, VT_I8 = 20,
    VT_UI8 = 21, VT_INT = 22, VT_UINT = 23, VT_ARRAY = 0x2000, VT_BYREF = 0x4000 };
enum : uint16_t { FADF_HAVEVARTYPE = 0x80, FADF_BSTR = 0x100, FADF_UNKNOWN = 0x200 };
static const HRESULT S_OK = 0, E_INVALIDARG = (HRESULT)0x80070057, E_OUTOFMEMORY = (HRESULT)0x8007000E;
static const HRESULT DISP_E_BADINDEX = (HRESULT)0x8002000B;

// The element type is kept in the 4 bytes before the SAFEARRAY, as FADF_HAVEVARTYPE tells.
static const size_t Header = 16;

extern "C" {

BSTR SysAllocStringLen(const char16_t* s, uint32_t len)
{
    char* block = (char*)malloc(sizeof(void*) + (size_t)len * 2 + 2);
    if (!block) return nullptr;
    BSTR b = (BSTR)(block + sizeof(void*));
    ((uint32_t*)b)[-1] = len * 2;
    if (s) memcpy(b, s, (size_t)len * 2);
    else memset(b, 0, (size_t)len * 2);
    b[len] = 0;
    return b;
}

BSTR SysAllocString(const char16_t* s)
{
    if (!s) return nullptr;
    uint32_t len = 0;
    while (s[len]) len++;
    return SysAllocStringLen(s, len);
}

void SysFreeString(BSTR b)
{
    if (b) free((char*)b - sizeof(void*));
}

static uint32_t ElementSize(uint16_t vt)
{
    switch (vt)
    {
        case VT_I1: case VT_UI1: return 1;
        case VT_I2: case VT_UI2: case VT_BOOL: return 2;
        case VT_I4: case VT_UI4: case VT_INT: case VT_UINT: case VT_R4: return 4;
        case VT_R8: case VT_I8: case VT_UI8: case VT_BSTR: case VT_UNKNOWN: case VT_DISPATCH: return 8;
        default: return 0;
    }
}

SAFEARRAY* SafeArrayCreateVector(uint16_t vt, int32_t lbound, uint32_t count)
{
    uint32_t size = ElementSize(vt);
    if (size == 0) return nullptr;
    char* block = (char*)calloc(1, Header + sizeof(SAFEARRAY));
    void* data = calloc(count ? count : 1, size);
    if (!block || !data) { free(block); free(data); return nullptr; }
    SAFEARRAY* psa = (SAFEARRAY*)(block + Header);
    ((uint32_t*)psa)[-1] = vt;
    psa->cDims = 1;
    psa->fFeatures = FADF_HAVEVARTYPE | (vt == VT_BSTR ? FADF_BSTR : 0) | (vt == VT_UNKNOWN || vt == VT_DISPATCH ? FADF_UNKNOWN : 0);
    psa->cbElements = size;
    psa->pvData = data;
    psa->rgsabound[0] = { count, lbound };
    return psa;
}

static char* Slot(SAFEARRAY* psa, const int32_t* index)
{
    if (!psa || !index || psa->cDims != 1) return nullptr;
    int64_t k = (int64_t)*index - psa->rgsabound[0].lLbound;
    if (k < 0 || k >= psa->rgsabound[0].cElements) return nullptr;
    return (char*)psa->pvData + k * psa->cbElements;
}

HRESULT SafeArrayPutElement(SAFEARRAY* psa, const int32_t* index, void* pv)
{
    char* slot = Slot(psa, index);
    if (!slot) return DISP_E_BADINDEX;
    if (psa->fFeatures & FADF_BSTR)
    {
        // pv is the BSTR itself; the array keeps its own copy.
        BSTR copy = pv ? SysAllocStringLen((char16_t*)pv, ((uint32_t*)pv)[-1] / 2) : nullptr;
        if (pv && !copy) return E_OUTOFMEMORY;
        SysFreeString(*(BSTR*)slot);
        *(BSTR*)slot = copy;
    }
    else if (psa->fFeatures & FADF_UNKNOWN)
    {
        IUnknown* unk = (IUnknown*)pv;
        if (unk) unk->v->AddRef(unk);
        IUnknown* old = *(IUnknown**)slot;
        if (old) old->v->Release(old);
        *(IUnknown**)slot = unk;
    }
    else memcpy(slot, pv, psa->cbElements);
    return S_OK;
}

HRESULT SafeArrayGetElement(SAFEARRAY* psa, const int32_t* index, void* pv)
{
    char* slot = Slot(psa, index);
    if (!slot) return DISP_E_BADINDEX;
    if (!pv) return E_INVALIDARG;
    if (psa->fFeatures & FADF_BSTR)
    {
        BSTR b = *(BSTR*)slot;
        *(BSTR*)pv = b ? SysAllocStringLen(b, ((uint32_t*)b)[-1] / 2) : nullptr;
    }
    else if (psa->fFeatures & FADF_UNKNOWN)
    {
        IUnknown* unk = *(IUnknown**)slot;
        if (unk) unk->v->AddRef(unk);
        *(IUnknown**)pv = unk;
    }
    else memcpy(pv, slot, psa->cbElements);
    return S_OK;
}

int32_t SafeArrayGetDim(SAFEARRAY* psa) { return psa ? psa->cDims : 0; }

HRESULT SafeArrayGetLBound(SAFEARRAY* psa, uint32_t dim, int32_t* lbound)
{
    if (!psa || !lbound) return E_INVALIDARG;
    if (dim != 1 || psa->cDims != 1) return DISP_E_BADINDEX;
    *lbound = psa->rgsabound[0].lLbound;
    return S_OK;
}

HRESULT SafeArrayGetUBound(SAFEARRAY* psa, uint32_t dim, int32_t* ubound)
{
    if (!psa || !ubound) return E_INVALIDARG;
    if (dim != 1 || psa->cDims != 1) return DISP_E_BADINDEX;
    *ubound = psa->rgsabound[0].lLbound + (int32_t)psa->rgsabound[0].cElements - 1;
    return S_OK;
}

HRESULT SafeArrayGetVartype(SAFEARRAY* psa, uint16_t* vt)
{
    if (!psa || !vt || !(psa->fFeatures & FADF_HAVEVARTYPE)) return E_INVALIDARG;
    *vt = (uint16_t)((uint32_t*)psa)[-1];
    return S_OK;
}

HRESULT SafeArrayDestroy(SAFEARRAY* psa)
{
    if (!psa) return S_OK;
    for (uint32_t k = 0; k < psa->rgsabound[0].cElements; k++)
    {
        char* slot = (char*)psa->pvData + (size_t)k * psa->cbElements;
        if (psa->fFeatures & FADF_BSTR) SysFreeString(*(BSTR*)slot);
        else if ((psa->fFeatures & FADF_UNKNOWN) && *(IUnknown**)slot) (*(IUnknown**)slot)->v->Release(*(IUnknown**)slot);
    }
    free(psa->pvData);
    free((char*)psa - Header);
    return S_OK;
}

HRESULT VariantClear(VARIANT* v)
{
    if (!v) return E_INVALIDARG;
    // A VT_BYREF value belongs to someone else.
    if (v->vt & VT_BYREF) { }
    else if (v->vt & VT_ARRAY) SafeArrayDestroy(v->parray);
    else if (v->vt == VT_BSTR) SysFreeString(v->bstr);
    else if ((v->vt == VT_UNKNOWN || v->vt == VT_DISPATCH) && v->unk) v->unk->v->Release(v->unk);
    v->vt = VT_EMPTY;
    v->ll = 0;
    return S_OK;
}

}
