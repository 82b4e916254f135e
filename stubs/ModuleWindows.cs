// Stand-in for the C runtime, Windows, OLE Automation, COM support and GDI+ functions that Module
// calls: the C allocator behind malloc, BSTRs and VARIANTs in that memory, and mutex handles that
// each stand for a System.Threading.Mutex.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

internal partial class Module
{
    private static readonly ConcurrentDictionary<nint, Mutex> g_mapMutex = new ConcurrentDictionary<nint, Mutex>();
    private static long g_nLastHandle;

    public unsafe static partial void delete(void* p0)
    {
        free(p0);
    }

    unsafe public static partial void* malloc(uint p0)
    {
        try
        {
            return NativeMemory.Alloc(p0);
        }
        catch (OutOfMemoryException)
        {
            return null;
        }
    }

    unsafe public static partial void free(void* p0)
    {
        NativeMemory.Free(p0);
    }

    unsafe public static partial void GdipFree(void* p0)
    {
        free(p0);
    }

    // A BSTR keeps its byte length in the 4 bytes before its characters, and two zero bytes after them.
    unsafe public static partial ushort* SysAllocStringByteLen(sbyte* p0, uint p1)
    {
        byte* pBlock = (byte*)malloc(p1 + 6);

        if (pBlock == null)
        {
            return null;
        }
        *((uint*)pBlock) = p1;
        if (p0 != null)
        {
            Buffer.MemoryCopy(p0, pBlock + 4, p1, p1);
        }
        *((ushort*)(pBlock + 4 + p1)) = 0;

        return (ushort*)(pBlock + 4);
    }

    unsafe public static partial uint SysStringByteLen(ushort* p0)
    {
        return (p0 == null) ? 0 : *((uint*)p0 - 1);
    }

    unsafe public static partial void SysFreeString(ushort* p0)
    {
        if (p0 != null)
        {
            free((uint*)p0 - 1);
        }
    }

    unsafe public static partial void VariantInit(tagVARIANT* p0)
    {
        p0->vt = 0;    // VT_EMPTY
    }

    /// <summary>
    /// Knows the types that hold their value in the variant itself, and VT_BSTR. Any other type
    /// gives DISP_E_BADVARTYPE and leaves the variant as it was.
    /// </summary>
    unsafe public static partial int VariantClear(tagVARIANT* p0)
    {
        ushort vt = p0->vt;

        if (!(vt <= 8 || vt == 10 || vt == 11 || (vt >= 16 && vt <= 23)))
        {
            return unchecked((int)0x80020008);    // DISP_E_BADVARTYPE
        }
        if (vt == 8)    // VT_BSTR
        {
            SysFreeString(p0->bstrVal);
        }
        p0->vt = 0;

        return 0;
    }

    public unsafe static partial void _com_issue_error(int p0)
    {
        throw new COMException(null, p0);
    }

    unsafe public static partial int InterlockedIncrement(int* p0)
    {
        return Interlocked.Increment(ref *p0);
    }

    unsafe public static partial int InterlockedDecrement(int* p0)
    {
        return Interlocked.Decrement(ref *p0);
    }

    unsafe public static partial ushort* CharNextW(ushort* p0)
    {
        if (*p0 == 0)
        {
            return p0;
        }
        if (char.IsHighSurrogate((char)p0[0]) && char.IsLowSurrogate((char)p0[1]))
        {
            return p0 + 2;
        }

        return p0 + 1;
    }

    unsafe public static partial uint GetSystemDefaultLCID()
    {
        return (uint)CultureInfo.CurrentCulture.LCID;
    }

    unsafe public static partial void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0)
    {
        if (--p0->RecursionCount == 0)
        {
            p0->OwningThread = null;
        }
    }

    public static unsafe void* CreateMutexW(void* lpMutexAttributes, int bInitialOwner, ushort* lpName)
    {
        nint hMutex = (nint)Interlocked.Increment(ref g_nLastHandle);

        g_mapMutex[hMutex] = new Mutex(bInitialOwner != 0, (lpName == null) ? null : new string((char*)lpName));

        return (void*)hMutex;
    }

    /// <summary>
    /// 0xFFFFFFFF (INFINITE) waits without a timeout. Gives WAIT_OBJECT_0 (0), WAIT_ABANDONED
    /// (0x80), WAIT_TIMEOUT (0x102), or WAIT_FAILED (0xFFFFFFFF) for a handle that is not open.
    /// </summary>
    unsafe public static partial uint WaitForSingleObject(void* p0, uint p1)
    {
        Mutex pMutex;

        if (!g_mapMutex.TryGetValue((nint)p0, out pMutex))
        {
            return 0xFFFFFFFF;
        }
        try
        {
            return pMutex.WaitOne((int)p1) ? 0u : 0x102u;
        }
        catch (AbandonedMutexException)
        {
            return 0x80;
        }
    }

    unsafe public static partial int ReleaseMutex(void* p0)
    {
        Mutex pMutex;

        if (!g_mapMutex.TryGetValue((nint)p0, out pMutex))
        {
            return 0;
        }
        try
        {
            pMutex.ReleaseMutex();
            return 1;
        }
        catch (ApplicationException)    // not owned by this thread
        {
            return 0;
        }
    }

    unsafe public static partial int CloseHandle(void* p0)
    {
        Mutex pMutex;

        if (!g_mapMutex.TryRemove((nint)p0, out pMutex))
        {
            return 0;
        }
        pMutex.Dispose();

        return 1;
    }
}
