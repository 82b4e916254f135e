/*
 * Declares unmanaged entry points for heap memory, BSTR and VARIANT handling, critical sections,
 * interlocked counters, MFC arrays and archives, a mutex and GDI+ freeing. Beside them are small
 * helpers that act on raw struct pointers: array size, append and checked indexing, BSTR copy and
 * release, variant setup, serializing the strings of a CEmaLog, heap buffers, reference and lock
 * counts, locating a file name in a path, a cached locale check and a mutex guard. State shared
 * across calls lives in static fields: the mutex handle auv, the cached locale g_lcid and the
 * g_pThumbnailCache pointer. A guard from buq must precede bur for a held mutex to be released.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices; 
using System.Security;

internal partial class Module
{
    [SuppressUnmanagedCodeSecurity]
    public unsafe static partial void delete(void* p0);   
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void* malloc(uint p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial uint WaitForSingleObject(void* p0, uint p1);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial ushort* bwg(ATL.h* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void free(void* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void SysFreeString(ushort* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void VariantInit(tagVARIANT* p0);

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int VariantClear(tagVARIANT* p0);

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int bxi(ATL.h* p0);
    

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial ushort* CharNextW(ushort* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int InterlockedIncrement(int* p0);
    

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int InterlockedDecrement(int* p0);
    

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void ccn(CPtrArray* p0, int p1, int p2);
    [SuppressUnmanagedCodeSecurity]
    public unsafe static partial void AfxThrowInvalidArgException();
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cco(CPtrArray* p0, int p1, void* p2);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial uint SysStringByteLen(ushort* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial ushort* SysAllocStringByteLen(sbyte* p0, uint p1);
    [SuppressUnmanagedCodeSecurity]
    public unsafe static partial void _com_issue_error(int p0);

    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cdw(CPtrArray* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cer(CArchive* p0, void* p1, uint p2);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void AfxWriteStringLength(CArchive* p0, uint p1, int p2);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cmf(CByteArray* p0, int p1, byte p2);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cmg(CUIntArray* p0, int p1, uint p2);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void cmj(COleDispatchDriver* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial COleDispatchDriver* cmk(COleDispatchDriver* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void  cnd(CWinApp* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int cnf(CWinApp* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial uint GetSystemDefaultLCID();
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int ReleaseMutex(void* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial int CloseHandle(void* p0);
    [SuppressUnmanagedCodeSecurity]
    unsafe public static partial void GdipFree(void* p0);
    
    
    // Inline Function
    public static unsafe int bjs(CPtrArray* p)
    { 

        return p->m_nSize;
    }
    public static unsafe int bjt(CPtrArray* p, void* newElement)
    {   
        // Appends at index m_nSize, one past the last element, via cco and returns that index, so
        // an array holding 3 elements reports 3 for the new one.
        int nIndex = p->m_nSize;
        cco(p, nIndex, newElement); 

        return nIndex;
    }

    public static unsafe void bju(CPtrArray* p)
    { 
        ccn(p, 0, -1); 
    }

    public static unsafe ATL.CComBSTR* beb(ATL.CComBSTR* p, ATL.CComBSTR* src)
    {
        ushort* str;
        ushort* srcStr;

        // Reads the BSTR pointer held as the first field of each CComBSTR.
        ushort* oldStr = *((ushort**)p);

        // Comparing pointers rather than text makes self-assignment a no-op, which matters because
        // the old string is freed before the copy is made.
        if (oldStr != *((ushort**)src))    // Different value
        {
            SysFreeString(oldStr);

            srcStr = *((ushort**)src);
            
            if (srcStr == null)
            {
                str = null;
                
            }
            else
            {
                // Copying by byte length keeps embedded nulls and odd byte counts intact; a null
                // source leaves the target null.
                str = SysAllocStringByteLen((sbyte*)srcStr, SysStringByteLen(srcStr));
            }
            *((ushort**)p) = str;

            // A failed allocation is told apart from copying a null source: only a non-null source
            // paired with a null result reaches bdw.
            if (*((ushort**)src) != null && str == null)
            {
                bdw(-2147024882);    // outofmemory
            }
        }

        return p;
    }
    public static unsafe void bjw(_variant_t* p)
    {
        // A negative HRESULT is a failure and goes to _com_issue_error; zero or positive codes
        // return silently.
        int hr = VariantClear((tagVARIANT*)p);

        if (hr < 0)
        {
            _com_issue_error(hr);
        }

    }
    public static unsafe _variant_t* bjx(_variant_t* p)  
    { 
        VariantInit((tagVARIANT*)p); 
        return p; 
    }
    /// <summary>
    /// Sets date 0.0 and status 0 in place and returns the same pointer so the call can be chained.
    /// </summary>
    public static unsafe ATL.COleDateTime* bjz(ATL.COleDateTime* p)
    {
        p->m_dt = 0.0;
        p->m_status = 0;

        return p;
    }
    public static unsafe void blo(CEmaLog* p, CArchive* ar)
    {
       
        // In an MFC CArchive, bit 0 of m_nMode is clear when storing, so this branch writes; with
        // the bit set, the else branch reads each string back through blw.
        if ((~(ar->m_nMode) & 1) != 0)
        {
            // Each string is written as its length through AfxWriteStringLength, then its
            // characters via cer, with bxi supplying the count and bwg the buffer. Shifting the
            // count left by one turns UTF-16 characters into bytes, so 5 characters write 10
            // bytes.
            ATL.h* strTrace = (ATL.h*)&(p->m_strTrace); AfxWriteStringLength(ar, (uint)(bxi(strTrace)), 1 ); cer(ar, bwg(strTrace), (uint)(bxi(strTrace) << 1));
            ATL.h* strInfo = (ATL.h*)&(p->m_strInfo); AfxWriteStringLength(ar, (uint)(bxi(strInfo)), 1 ); cer(ar, bwg(strInfo), (uint)(bxi(strInfo) << 1));
            ATL.h* strFilePath = (ATL.h*)&(p->m_strFilePath); AfxWriteStringLength(ar, (uint)(bxi(strFilePath)), 1 ); cer(ar, bwg(strFilePath), (uint)(bxi(strFilePath) << 1));
            ATL.h* strServerIP = (ATL.h*)&(p->m_strRealTimeServerIP); AfxWriteStringLength(ar, (uint)(bxi(strServerIP)), 1 ); cer(ar, bwg(strServerIP), (uint)(bxi(strServerIP) << 1));
            ATL.h* strEmaId = (ATL.h*)&(p->m_strRealTimeEMAId); AfxWriteStringLength(ar, (uint)(bxi(strEmaId)), 1 ); cer(ar, bwg(strEmaId), (uint)(bxi(strEmaId) << 1));
            ATL.h* strLogType = (ATL.h*)&(p->m_strLogType); AfxWriteStringLength(ar, (uint)(bxi(strLogType)), 1 ); cer(ar, bwg(strLogType), (uint)(bxi(strLogType) << 1));
            ATL.h* strPath = (ATL.h*)&(p->m_strPath); AfxWriteStringLength(ar, (uint)(bxi(strPath)), 1 ); cer(ar, bwg(strPath), (uint)(bxi(strPath) << 1));

        }
        else
        {
            // Fields are read in exactly the order they are written above; changing one sequence
            // without the other breaks existing archives.
            blw(ar, (ATL.e*)&(p->m_strTrace));
            blw(ar, (ATL.e*)&(p->m_strInfo));
            blw(ar, (ATL.e*)&(p->m_strFilePath));
            blw(ar, (ATL.e*)&(p->m_strRealTimeServerIP));
            blw(ar, (ATL.e*)&(p->m_strRealTimeEMAId));
            blw(ar, (ATL.e*)&(p->m_strLogType));
            blw(ar, (ATL.e*)&(p->m_strPath));
        }
    }
    public static unsafe void blx(ATL.gl* p)
    {
        // The pointer is freed only when it no longer points at the storage starting 4 bytes into
        // the object, so that built-in space is never passed to free.
        if (*((byte**)p) != (byte*)p + 4)
        {
            blz(p);
        }
    }
    /// <summary>
    /// Same check as blx, applied to the ATL.gm layout.
    /// </summary>
    public static unsafe void bly(ATL.gm* p)
    {
        if (*((byte**)p) != (byte*)p + 4)
        {
            bma(p);
        }
    }
    public static unsafe void blz(ATL.gl* p)
    {
        free(*((void**)p));
    }
    public static unsafe void bma(ATL.gm* p)
    {
        free(*((void**)p));
    }
    public static unsafe void bmb(ATL.gl* p, uint nBytes)
    {
        // nBytes is a byte count, not an element count; a null result goes to bdw with the
        // out-of-memory code before the pointer is stored in the first field.
        sbyte* pData = (sbyte*)malloc(nBytes);

        if (pData == (sbyte*)(0x0 ))
        {
            bdw(-2147024882);
        }

        *((sbyte**)p) = pData;
    }
    public static unsafe void bmc(ATL.gm* p, uint nBytes)
    {
        // Same as bmb with the block typed as 16-bit units; nBytes still counts bytes.
        ushort* pData = (ushort*)malloc(nBytes);

        if (pData == (ushort*)(0x0))
        {
            bdw(-2147024882);    
        }

        *((ushort**)p) = pData;
    }
    public static unsafe void bnj(ATL.CComBSTR* p)
    {

        // Nulling the field after freeing means a later release or a beb assignment never touches
        // the freed string.
        SysFreeString(*((ushort**)p));
        *((ushort**)p) = null;
    }
    public static unsafe void bor(CEmaObjects* p)
    {
        cdw((CPtrArray*)((byte*)p + 12));
    }
    public static unsafe int bpf(int bRegister)
    {
        return beq(wv, (uint)(116), bRegister, 0);
    }
    public static unsafe void bph(CEmaPageProperties* p)
    {
    }
    public static unsafe ushort* bpl()
    { 
        return (ushort*)(0x0 ); 
    }
    public static unsafe int bpm(ATL.gs* p, uint* pctinfo)
    {
        if (pctinfo == (uint*)(0x0 ))
        {
            return -2147467261;    // E_POINTER
        }

        *((int*)(pctinfo)) = 1;  // Sole Type Info
        
        return 0;    // S_OK
    }
    public static unsafe int bpq(void* pv, _GUID* riid, void** ppv)
    {
        int hr;
        // A null pv routes to bqj with a zero first argument, and any other pv goes to bqk; either
        // HRESULT is returned unchanged.
        if (pv == (void*)(0x0 ))
        {                
            hr = bqj(0, riid, ppv);
        }
        else
        {
            hr = bqk(pv, riid, ppv);
        }
        return hr;
    }
    public static unsafe void bpr(CEmaPageProperties* p)
    {
        
    }
    public static unsafe int bqp(int bRegister)
    {
        return beq(wv, (uint)(118), bRegister, 0);
    }
    public static unsafe ushort* brd()
    { 
        return (ushort*)(0x0); 
    }
    public static unsafe int bre(ATL.hc* p, uint* pctinfo)
    {

        if (pctinfo == (uint*)(0x0))
        {
            return -2147467261;    // E_POINTER
        }

        *((int*)(pctinfo)) = 1;  // Sole Type Info

        return 0;    // S_OK
    }
    public static unsafe int bri(void* pv, _GUID* riid, void** ppv)
    {
        int hr;
        if (pv == (void*)(0x0))
        {
            // Same dispatch as bpq, using brj and brk.
            hr = brj(0, riid, ppv);
        }
        else
        {
            hr = brk(pv, riid, ppv);
        }
        return hr;
    }
    /// <summary>
    /// Increments the int at byte offset 8 with a plain increment, unlike the interlocked btx, and
    /// returns the new value: 2 becomes 3 and 3 is returned.
    /// </summary>
    public static unsafe uint brp(ATL.hd* p)
    {
        (*((int*)((byte*)p + 8)))++;

        return (uint)(*((int*)((byte*)p + 8)));
    }
    /// <summary>
    /// Same as brp, with the counter at byte offset 4.
    /// </summary>
    public static unsafe uint bru(ATL.he* p)
    { 
        (*((int*)((byte*)p + 4)))++;

        return (uint)(*((int*)((byte*)p + 4)));
    }
    public static unsafe void* bso(CAcroApp* p, uint flags)
    {
        // Cleanup through bsp always runs; bit 0 of flags decides whether the memory is also
        // released, so flags 0 runs cleanup only.
        bsp(p);
        if ((flags & 1) != 0)
        {
            delete(p);
        }

        return p;
    }
    public static unsafe void bsp(CAcroApp* p)  
    { 
        cmj((COleDispatchDriver*)p); 
    }
    public static unsafe byte* bsr(CByteArray* p, int nIndex)
    {
        // Valid indices run from 0 to m_nSize - 1, and anything else, negatives included, goes to
        // AfxThrowInvalidArgException; a size of 4 accepts 0 through 3 and rejects 4.
        if (nIndex >= 0 && nIndex < p->m_nSize)
        {
            return (p->m_pData) + nIndex;
        }
        else
        {
            AfxThrowInvalidArgException();
        }

        return (byte*)(0x0);
    }
    public static unsafe int bss(CUIntArray* p)
    {
        return p->m_nSize;
    }
    public static unsafe uint* bst(CUIntArray* p, int nIndex)
    {
        // Same bounds rule as bsr for a CUIntArray; pointer arithmetic is in uint units, so index
        // 2 lands 8 bytes past m_pData.
        if (nIndex >= 0 && nIndex < p->m_nSize)
        {
            return (p->m_pData) + nIndex;
        }
        else
        {
            AfxThrowInvalidArgException();
        }

        return (uint*)(0x0);
    }
    public static unsafe int bsu(CByteArray* p, byte newElement)
    {
        // Same append pattern as bjt: writes at m_nSize and returns that index.
        int nIndex = p->m_nSize;
        cmf(p, nIndex, newElement); 

        return nIndex;
    }
    public static unsafe int bsv(CByteArray* p)
    { 

        return p->m_nSize;
    }
    public static unsafe int bsw(CUIntArray* p, uint newElement)
    {
        int nIndex = p->m_nSize;
        cmg(p, nIndex, newElement);

        return nIndex;
    }
    public static unsafe CAcroApp* bsx(CAcroApp* p)
    {
        cmk((COleDispatchDriver*)p);

        return p;
    }

    public static unsafe void btk(CMiddle_Interface_LayerApp* p)
    { 
        cnd((CWinApp*)p); 
    }
    public static unsafe int btn(CMiddle_Interface_LayerApp* p)
    { 
        // The pointer is saved before cleanup so delete still frees the object. The global is
        // nulled on every path, so a second call leaves the cache alone, and cnf's result is
        // returned.
        CThumbnailCache* pCache = g_pThumbnailCache;

        if (g_pThumbnailCache != null)
        {
            bve(g_pThumbnailCache);
            delete((void*)pCache);
        }

        g_pThumbnailCache = null;
        return cnf((CWinApp*)p); 
    }
    public static unsafe void btu(ATL.g* p)
    {
        // Leaves the critical section whose pointer is the first field, then clears the byte at
        // offset 4.
        LeaveCriticalSection(*((_RTL_CRITICAL_SECTION**)p));
        *((byte*)p + 4) = 0;
    }
    public static unsafe int btw(ATL.CAtlModule* p)
    { 
        // btw and btx change the int at byte offset 8 atomically and return the value after the
        // change.
        return InterlockedDecrement((int*)((byte*)p + 8)); 
    }
    public static unsafe int btx(ATL.CAtlModule* p)
    {
        return InterlockedIncrement((int*)((byte*)p + 8));
    }
    public static unsafe uint bug(ushort* lpszPathName)
    {
        // A null path gives offset 0, the same as a path with no separator.
        if (lpszPathName == (ushort*)(0x0))
        {
            return 0;
        }

        ushort* pszFileName = lpszPathName;    // Start of the file name
        ushort* psz = lpszPathName;    // Current ptr
        ushort* pszNext;    // Next ptr
        ushort ch;

        // Walks with CharNextW rather than plain increments and remembers the position after the
        // last backslash, slash or colon. The result is that position's distance in characters, so
        // C:\dir\a.txt gives 7, and a trailing separator gives the full length.
        while (*psz != 0)
        {
            pszNext = CharNextW(psz);
            ch = *psz;

            if (ch == '\\' || ch == '/' || ch == ':')
            {
                pszFileName = pszNext;
            }

            psz = pszNext;
        }

        return (uint)(pszFileName - lpszPathName);
    }
    public static unsafe int bul(ATL.CAtlModule* p)
    { 
        return p->m_nLockCnt; 
    }
    public static unsafe CWinRepository* buo(CWinRepository* p, CWinRepository* other)
    {

        return p;
    }
    
    public static int IsLocaleJapanese()
    {
        // Japaneseか
        if (g_lcid == 0)
        {
            // A zero cache means not yet read, so the system default LCID is fetched once and then
            // reused.
            g_lcid = GetSystemDefaultLCID();
        }
        return (g_lcid == 0x00000411u/*JAPANESE*/) ? 1 : 0;

    }
    
    /// <summary>
    /// Blocks without a timeout on the shared mutex. Ownership is recorded only on WAIT_OBJECT_0,
    /// so an abandoned or failed wait leaves the first field at zero and bur will not release.
    /// </summary>
    public static unsafe CSyncManger* buq(CSyncManger* p)   
    {
        *((int*)p) = 0;  // Not own yet
        // With no mutex handle the guard stays unowned and returns at once.
        if (!(auv == null))
        { 
            if (WaitForSingleObject(auv, 0xFFFFFFFFu/*INFINITE*/) == 0/*WAIT_OBJECT_0*/)
            {
                *((int*)p) = 1;  // Own
            }
        }
        return p;
    }
    public static unsafe void bur(CSyncManger* p)
    {
        // Call this once per buq on the same guard: the ownership flag is left set, so a repeat
        // call would reach ReleaseMutex again.
        if (*((int*)p) != 0)  // Own?
        {
            ReleaseMutex(auv);
        }
    }
    public static unsafe void but()
    {
        // Closes the handle but leaves auv unchanged, so buq and bur must not run after but.
        if (!(auv == null))
        {
            CloseHandle(auv);
        }
    }
    public static unsafe void buu(void* in_pVoid)
    {
        // Memory obtained from GDI+ is released through GdipFree rather than free.
        GdipFree(in_pVoid);
    }

}
