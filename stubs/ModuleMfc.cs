// Stand-in for the MFC and ATL functions that Module calls: CString access, the collection
// classes in C allocator memory, CArchive over a System.IO.Stream, COleDispatchDriver and CWinApp,
// the module's registry stand-in and the class factories of CEmaObjects and CEmaPageProperties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

internal partial class Module
{
    /// <summary>
    /// The registry stand-in: the resource IDs of the registry scripts whose classes are
    /// registered now.
    /// </summary>
    public static readonly HashSet<uint> g_setRegistered = new HashSet<uint>();

    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

    public static void bdw(int hr)
    {
        Marshal.ThrowExceptionForHR(hr);
    }

    public unsafe static partial void AfxThrowInvalidArgException()
    {
        throw new ArgumentException();
    }

    unsafe public static partial ushort* bwg(ATL.h* p0)
    {
        return p0->m_pszData;
    }

    unsafe public static partial int bxi(ATL.h* p0)
    {
        return p0->m_nDataLength;
    }

    /// <summary>
    /// Grows the block to hold nNewSize elements, zeroes the new ones and sets the size.
    /// </summary>
    private static unsafe void SetSize(void** ppData, int* pnSize, int* pnMaxSize, int nNewSize, int nElementSize)
    {
        if (nNewSize > *pnMaxSize)
        {
            *pnMaxSize = Math.Max(nNewSize, *pnMaxSize * 2);
            *ppData = NativeMemory.Realloc(*ppData, (nuint)(*pnMaxSize * nElementSize));
        }
        if (nNewSize > *pnSize)
        {
            NativeMemory.Clear((byte*)*ppData + *pnSize * nElementSize, (nuint)((nNewSize - *pnSize) * nElementSize));
        }
        *pnSize = nNewSize;
    }

    unsafe public static partial void ccn(CPtrArray* p0, int p1, int p2)
    {
        SetSize((void**)&p0->m_pData, &p0->m_nSize, &p0->m_nMaxSize, p1, sizeof(void*));
    }

    unsafe public static partial void cco(CPtrArray* p0, int p1, void* p2)
    {
        if (p1 >= p0->m_nSize)
        {
            ccn(p0, p1 + 1, -1);
        }
        p0->m_pData[p1] = p2;
    }

    unsafe public static partial void cdw(CPtrArray* p0)
    {
        free(p0->m_pData);
        p0->m_pData = null;
        p0->m_nSize = p0->m_nMaxSize = 0;
    }

    unsafe public static partial void cmf(CByteArray* p0, int p1, byte p2)
    {
        if (p1 >= p0->m_nSize)
        {
            SetSize((void**)&p0->m_pData, &p0->m_nSize, &p0->m_nMaxSize, p1 + 1, sizeof(byte));
        }
        p0->m_pData[p1] = p2;
    }

    unsafe public static partial void cmg(CUIntArray* p0, int p1, uint p2)
    {
        if (p1 >= p0->m_nSize)
        {
            SetSize((void**)&p0->m_pData, &p0->m_nSize, &p0->m_nMaxSize, p1 + 1, sizeof(uint));
        }
        p0->m_pData[p1] = p2;
    }

    unsafe public static partial void cer(CArchive* p0, void* p1, uint p2)
    {
        ((Stream)p0->m_hFile.Target).Write(new ReadOnlySpan<byte>(p1, (int)p2));
    }

    unsafe public static partial void AfxWriteStringLength(CArchive* p0, uint p1, int p2)
    {
        cer(p0, &p1, sizeof(uint));
    }

    /// <summary>
    /// Reads one string as blo stores it: the character count, then the UTF-16 bytes.
    /// </summary>
    public static unsafe void blw(CArchive* ar, ATL.e* str)
    {
        Stream pFile = (Stream)ar->m_hFile.Target;
        int nLength;

        pFile.ReadExactly(new Span<byte>(&nLength, sizeof(int)));
        ushort* pszData = (ushort*)malloc((uint)(nLength + 1) * 2);
        pFile.ReadExactly(new Span<byte>(pszData, nLength * 2));
        pszData[nLength] = 0;

        free(str->m_str.m_pszData);
        str->m_str.m_pszData = pszData;
        str->m_str.m_nDataLength = nLength;
    }

    unsafe public static partial COleDispatchDriver* cmk(COleDispatchDriver* p0)
    {
        p0->m_lpDispatch = null;
        p0->m_bAutoRelease = 1;

        return p0;
    }

    unsafe public static partial void cmj(COleDispatchDriver* p0)
    {
        if (p0->m_lpDispatch != null && p0->m_bAutoRelease != 0)
        {
            // IUnknown::Release is the third slot of the vtable.
            ((delegate* unmanaged<void*, uint>)(*((void***)p0->m_lpDispatch))[2])(p0->m_lpDispatch);
        }
        p0->m_lpDispatch = null;
    }

    unsafe public static partial void  cnd(CWinApp* p0)
    {
        // The app holds nothing that needs freeing here.
    }

    unsafe public static partial int cnf(CWinApp* p0)
    {
        return p0->m_nExitCode;
    }

    /// <summary>
    /// Registers (bRegister not 0) or unregisters the class whose registry script is the resource
    /// nResID.
    /// </summary>
    public static unsafe int beq(ATL.CAtlModule* p, uint nResID, int bRegister, int pMapEntries)
    {
        if (bRegister != 0)
        {
            g_setRegistered.Add(nResID);
        }
        else
        {
            g_setRegistered.Remove(nResID);
        }

        return 0;
    }

    /// <summary>
    /// A class factory's CreateInstance: E_POINTER for a null ppv, CLASS_E_NOAGGREGATION when an
    /// outer object asks for another interface than IUnknown, else S_OK and a new TObject in *ppv
    /// with one reference, added through its TRoot view.
    /// </summary>
    private static unsafe int CreateObject<TObject, TRoot>(void* pUnkOuter, _GUID* riid, void** ppv, delegate*<TRoot*, uint> pfnAddRef)
        where TObject : unmanaged
        where TRoot : unmanaged
    {
        if (ppv == null)
        {
            return -2147467261;    // E_POINTER
        }
        *ppv = null;
        if (pUnkOuter != null && *((Guid*)riid) != IID_IUnknown)
        {
            return -2147221232;    // CLASS_E_NOAGGREGATION
        }

        void* p = NativeMemory.AllocZeroed((nuint)sizeof(TObject));
        pfnAddRef((TRoot*)p);
        *ppv = p;

        return 0;
    }

    public static unsafe int bqj(int pv, _GUID* riid, void** ppv)
    {
        return CreateObject<CEmaObjects, ATL.hd>(null, riid, ppv, &brp);
    }

    public static unsafe int bqk(void* pUnkOuter, _GUID* riid, void** ppv)
    {
        return CreateObject<CEmaObjects, ATL.hd>(pUnkOuter, riid, ppv, &brp);
    }

    public static unsafe int brj(int pv, _GUID* riid, void** ppv)
    {
        return CreateObject<CEmaPageProperties, ATL.he>(null, riid, ppv, &bru);
    }

    public static unsafe int brk(void* pUnkOuter, _GUID* riid, void** ppv)
    {
        return CreateObject<CEmaPageProperties, ATL.he>(pUnkOuter, riid, ppv, &bru);
    }
}
