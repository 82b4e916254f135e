/*
 * Calls Module's routines directly through raw pointers to structs on the stack or in native
 * memory, and asserts on their fields after each call. The cases cover growable pointer, byte and
 * uint lists, BSTR copies, variant clearing, string archiving over a MemoryStream, temporary
 * buffers, COM registration and class factories, reference and lock counts, the dispatch driver,
 * app exit, file-name offsets, the locale check and the shared mutex. Several cases rest on
 * module-wide state: g_setRegistered, g_lcid, g_pThumbnailCache, the lock count on Module.wv and
 * the mutex handle in Module.auv. They assume nothing else changes that state while they run. Once
 * but has closed auv, later waits on it fail.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public unsafe class ModuleTests
{
    /// <summary>
    /// These are 0x80004003 and 0x80040110 as signed ints, matching the int that the factories
    /// return.
    /// </summary>
    private const int E_POINTER = -2147467261;
    private const int CLASS_E_NOAGGREGATION = -2147221232;
    private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
    /// <summary>
    /// Counts the calls to Release below and is never reset, so the dispatch test asserts the
    /// absolute counts 1, 2 and 3.
    /// </summary>
    private static int s_nReleases;

    [Fact]
    public void PointerListAppendsCountsAndEmpties()
    {
        // A default list has null data and a size and capacity of 0, which the first append must
        // grow from.
        CPtrArray a = default;

        // bjt returns the index of the new element; the pointer values are only stored and
        // compared here.
        Assert.Equal(0, Module.bjt(&a, (void*)0x10));
        Assert.Equal(1, Module.bjt(&a, (void*)0x20));
        Assert.Equal(2, Module.bjs(&a));
        Assert.True(a.m_pData[1] == (void*)0x20);
        Module.bju(&a);
        Assert.Equal(0, Module.bjs(&a));
    }

    [Fact]
    public void ByteAndUIntListsAppendCountAndIndex()
    {
        CByteArray ab = default;
        CUIntArray an = default;

        Assert.Equal(0, Module.bsu(&ab, 7));
        Assert.Equal(1, Module.bsu(&ab, 9));
        // 70000 does not fit in 16 bits, so reading it back below shows that the elements are full
        // 32-bit values.
        Assert.Equal(0, Module.bsw(&an, 70000));
        Assert.Equal(1, Module.bsw(&an, 5));
        Assert.Equal(2, Module.bsv(&ab));
        Assert.Equal(2, Module.bss(&an));
        // bsr and bst return pointers to elements, which is why they are dereferenced.
        Assert.Equal(9, *Module.bsr(&ab, 1));
        Assert.Equal(70000u, *Module.bst(&an, 0));
    }

    [Fact]
    public void ByteAndUIntListsRefuseIndexOutOfRange()
    {
        CByteArray ab = default;
        CUIntArray an = default;
        CByteArray* pab = &ab;
        CUIntArray* pan = &an;

        // Each list gets three elements, so the valid indexes are 0 to 2.
        for (int i = 0; i < 3; i++)
        {
            Module.bsu(pab, (byte)i);
            Module.bsw(pan, (uint)i);
        }

        // 3 equals the count and is out of range just like 5 and -1; each must raise
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => { Module.bsr(pab, 5); });
        Assert.Throws<ArgumentException>(() => { Module.bsr(pab, 3); });
        Assert.Throws<ArgumentException>(() => { Module.bsr(pab, -1); });
        Assert.Throws<ArgumentException>(() => { Module.bst(pan, 3); });
        Assert.Throws<ArgumentException>(() => { Module.bst(pan, -1); });
    }

    [Fact]
    public void BstrCopiesByByteLengthAndFrees()
    {
        byte[] abData = { 65, 0, 0, 0, 66, 0 };    // "A", an embedded null, "B"
        ATL.CComBSTR src = default, dst = default, none = default;

        fixed (byte* p = abData)
        {
            // The byte length of 6 covers the embedded zero. SysAllocStringByteLen stores 6 in the
            // 4 bytes before the data and writes two zero bytes after it.
            src.m_str = Module.SysAllocStringByteLen((sbyte*)p, 6);
        }
        // dst already holds its own 2-byte BSTR before the copy.
        dst.m_str = Module.SysAllocStringByteLen(null, 2);

        // beb returns its target; the copy has its own storage, with all 6 bytes including the
        // embedded zero.
        Assert.True(Module.beb(&dst, &src) == &dst);
        Assert.True(dst.m_str != src.m_str);
        Assert.Equal(6u, Module.SysStringByteLen(dst.m_str));
        Assert.Equal(abData, new Span<byte>(dst.m_str, 6).ToArray());

        // same holds the very pointer that src holds; the assertions check that a self-copy keeps
        // both the pointer and its byte length of 6.
        ATL.CComBSTR same = src;
        Module.beb(&same, &src);
        Assert.True(same.m_str == src.m_str);
        Assert.Equal(6u, Module.SysStringByteLen(src.m_str));

        // Copying a null BSTR leaves the target null; bnj then releases src and nulls its pointer.
        Module.beb(&dst, &none);
        Assert.True(dst.m_str == null);
        Module.bnj(&src);
        Assert.True(src.m_str == null);
    }

    [Fact]
    public void VariantInitialisesClearsAndRaisesAFailedClear()
    {
        _variant_t v = default;
        _variant_t* pv = &v;

        // VT_I4 keeps its value inside the variant; bjx returns its argument with the type reset
        // to 0.
        v.m_var.vt = 3;
        Assert.True(Module.bjx(pv) == pv);
        Assert.Equal(0, v.m_var.vt);

        v.m_var.vt = 8;    // VT_BSTR
        // The string comes from SysAllocStringByteLen, so clearing can free a block that malloc
        // really allocated.
        v.m_var.bstrVal = Module.SysAllocStringByteLen(null, 4);
        Module.bjw(pv);
        Assert.Equal(0, v.m_var.vt);

        // VariantClear does not know 0x7FFF, so it gives DISP_E_BADVARTYPE and leaves vt alone.
        // bjw raises that failure as a COMException carrying the HRESULT.
        v.m_var.vt = 0x7FFF;
        COMException e = Assert.Throws<COMException>(() => Module.bjw(pv));
        Assert.Equal(unchecked((int)0x80020008), e.HResult);    // DISP_E_BADVARTYPE
        Assert.Equal(0x7FFF, v.m_var.vt);
    }

    [Fact]
    public void DateIsAValidZero()
    {
        // A nonzero time and status are set first so that both fields visibly change to 0.0 and 0.
        ATL.COleDateTime d = new ATL.COleDateTime { m_dt = 5.5, m_status = 1 };

        Assert.True(Module.bjz(&d) == &d);
        Assert.Equal(0.0, d.m_dt);
        Assert.Equal(0, d.m_status);
    }

    [Fact]
    public void LogArchiveStoresAndLoadsSevenStringsInOrder()
    {
        string[] astr = { "trace", "info", "C:\\log\\a.log", "localhost", "EMA-7", "debug", "C:\\log" };
        CEmaLog src = default, dst = default;
        ATL.e* pSrc = (ATL.e*)&src, pDst = (ATL.e*)&dst;    // the seven strings lie side by side
        MemoryStream pStream = new MemoryStream();
        // Mode 0 means storing. The GCHandle lets the unmanaged struct hold the managed stream.
        CArchive ar = new CArchive { m_nMode = 0, m_hFile = GCHandle.Alloc(pStream) };

        for (int i = 0; i < 7; i++)
        {
            // StringToHGlobalUni gives a null-terminated UTF-16 copy, and the stored length leaves
            // the terminator out.
            pSrc[i].m_str.m_pszData = (ushort*)Marshal.StringToHGlobalUni(astr[i]);
            pSrc[i].m_str.m_nDataLength = astr[i].Length;
        }
        // blw reads each string as a 4-byte count followed by 2 bytes per character, so "trace"
        // takes 4 + 10 = 14 bytes.
        Module.blo(&src, &ar);
        pStream.Position = 0;
        // Bit 0 switches the archive to loading. Rewinding must come first, or ReadExactly would
        // hit the end of the stream and throw.
        ar.m_nMode = 1;
        Module.blo(&dst, &ar);

        for (int i = 0; i < 7; i++)
        {
            Assert.Equal(astr[i], new string((char*)pDst[i].m_str.m_pszData, 0, pDst[i].m_str.m_nDataLength));
        }
        // Position equal to Length shows that loading read exactly what storing wrote.
        Assert.Equal(pStream.Length, pStream.Position);
        ar.m_hFile.Free();
    }

    [Fact]
    public void BuffersFreeOnlyWhatTheyAllocated()
    {
        ATL.gl a = default;
        ATL.gm w = default;

        // The writes at index 15 must fall inside the blocks that bmb and bmc allocated.
        Module.bmb(&a, 16);
        Module.bmc(&w, 32);
        a.m_p[15] = 1;
        w.m_p[15] = 2;
        Module.blx(&a);
        Module.bly(&w);

        // Storage inside the object is not the heap's: freeing it would abort the process.
        a.m_p = (sbyte*)((byte*)&a + 4);
        w.m_p = (ushort*)((byte*)&w + 4);
        // Here the process surviving is the check: blx and bly must not free storage inside the
        // object.
        Module.blx(&a);
        Module.bly(&w);

        Module.bmb(&a, 8);
        Module.blz(&a);
        Module.bmc(&w, 8);
        Module.bma(&w);
        Module.buu(Module.malloc(8));
    }

    [Fact]
    public void ComClassesRegisterAndUnregister()
    {
        // A 1 registers and a 0 unregisters. The set ends with resource IDs 116 and 118, one for
        // each class, provided it started empty.
        Assert.Equal(0, Module.bpf(1));
        Assert.Equal(0, Module.bqp(1));
        Assert.True(Module.g_setRegistered.SetEquals(new uint[] { 116, 118 }));

        Module.bpf(0);
        Assert.True(Module.g_setRegistered.SetEquals(new uint[] { 118 }));
        Module.bqp(0);
        Assert.Empty(Module.g_setRegistered);
    }

    [Fact]
    public void ComClassesCreateObjectsWithOneReference()
    {
        // With no outer object any IID is accepted; with an outer object, the refusal case shows
        // that only IID_IUnknown passes.
        Guid iid = Guid.NewGuid(), iidUnknown = IID_IUnknown;
        int nOuter = 0;
        void* pv;

        // The new object starts with one reference, and the next brp returns 2.
        Assert.Equal(0, Module.bpq(null, (_GUID*)&iid, &pv));
        // m_dwRef lies 8 bytes in for CEmaObjects and 4 bytes in for CEmaPageProperties, where the
        // ATL.hd and ATL.he views used by brp and bru read it.
        Assert.Equal(1, ((CEmaObjects*)pv)->m_dwRef);
        Assert.Equal(2u, Module.brp((ATL.hd*)pv));
        // pv is overwritten with a second object, and the first one is not released here.
        Assert.Equal(0, Module.bpq(&nOuter, (_GUID*)&iidUnknown, &pv));
        Assert.Equal(1, ((CEmaObjects*)pv)->m_dwRef);

        Assert.Equal(0, Module.bri(null, (_GUID*)&iid, &pv));
        Assert.Equal(1, ((CEmaPageProperties*)pv)->m_dwRef);
        Assert.Equal(2u, Module.bru((ATL.he*)pv));
        Assert.Equal(0, Module.bri(&nOuter, (_GUID*)&iidUnknown, &pv));
        Assert.Equal(1, ((CEmaPageProperties*)pv)->m_dwRef);
    }

    [Fact]
    public void ComClassesRefuseANullOutAndAggregationOfAnotherInterface()
    {
        Guid iid = Guid.NewGuid();
        int nOuter = 0;
        // pv starts non-null so that a refused call is seen to set it to null.
        void* pv = &nOuter;

        Assert.Equal(E_POINTER, Module.bpq(null, (_GUID*)&iid, null));
        // The null ppv is checked before aggregation, so even an outer object with a random IID
        // gives E_POINTER.
        Assert.Equal(E_POINTER, Module.bri(&nOuter, (_GUID*)&iid, null));
        Assert.Equal(CLASS_E_NOAGGREGATION, Module.bpq(&nOuter, (_GUID*)&iid, &pv));
        Assert.True(pv == null);
        Assert.Equal(CLASS_E_NOAGGREGATION, Module.bri(&nOuter, (_GUID*)&iid, &pv));
    }

    [Fact]
    public void ComClassesReportOneTypeInfoAndNoDescription()
    {
        uint nInfo = 0, nInfoPages = 0;

        // Each class reports one type info and S_OK; a null count pointer gives E_POINTER.
        Assert.Equal(0, Module.bpm(null, &nInfo));
        Assert.Equal(0, Module.bre(null, &nInfoPages));
        Assert.Equal(1u, nInfo);
        Assert.Equal(1u, nInfoPages);
        Assert.Equal(E_POINTER, Module.bpm(null, null));
        Assert.Equal(E_POINTER, Module.bre(null, null));
        Assert.True(Module.bpl() == null);
        Assert.True(Module.brd() == null);
        // bph and bpr are called with null to show that they accept it.
        Module.bph(null);
        Module.bpr(null);
    }

    [Fact]
    public void ComObjectsFreeTheirList()
    {
        Guid iid = Guid.NewGuid();
        void* pv;

        Module.bpq(null, (_GUID*)&iid, &pv);
        CEmaObjects* p = (CEmaObjects*)pv;
        Module.bjt(&p->m_aObjects, (void*)0x10);
        // bor frees the list 12 bytes in and zeroes it, but leaves the reference count 8 bytes in
        // at 1.
        Module.bor(p);

        Assert.True(p->m_aObjects.m_pData == null);
        Assert.Equal(0, Module.bjs(&p->m_aObjects));
        Assert.Equal(1, p->m_dwRef);
    }

    /// <summary>
    /// Counts calls instead of releasing anything. UnmanagedCallersOnly lets its address be stored
    /// as an unmanaged function pointer.
    /// </summary>
    [UnmanagedCallersOnly]
    private static uint Release(void* pThis)
    {
        return (uint)Interlocked.Increment(ref s_nReleases);
    }

    [Fact]
    public void DispatchDriverConstructsAndReleases()
    {
        // Only slot 2 is filled, because the driver's release calls through the third vtable slot.
        void** pVtbl = stackalloc void*[3];
        // pDispatch points at the local that holds the vtable pointer, so dereferencing it yields
        // the vtable, as with a COM object.
        void* pDispatch = &pVtbl;
        CAcroApp* pApp = (CAcroApp*)Module.malloc((uint)sizeof(CAcroApp));

        pVtbl[2] = (delegate* unmanaged<void*, uint>)&Release;
        // A non-null pointer before bsx shows that construction overwrites it with null, without
        // releasing, and turns auto-release on.
        pApp->m_Driver.m_lpDispatch = pDispatch;
        Assert.True(Module.bsx(pApp) == pApp);
        Assert.True(pApp->m_Driver.m_lpDispatch == null);
        Assert.Equal(1, pApp->m_Driver.m_bAutoRelease);

        pApp->m_Driver.m_lpDispatch = pDispatch;
        // bsp releases once through slot 2 and then nulls the pointer.
        Module.bsp(pApp);
        Assert.Equal(1, s_nReleases);
        Assert.True(pApp->m_Driver.m_lpDispatch == null);

        pApp->m_Driver.m_lpDispatch = pDispatch;
        // bso releases with either flag value and returns the app when given 0.
        Assert.True(Module.bso(pApp, 0) == pApp);
        Assert.Equal(2, s_nReleases);
        pApp->m_Driver.m_lpDispatch = pDispatch;
        Module.bso(pApp, 1);
        Assert.Equal(3, s_nReleases);
    }

    [Fact]
    public void AppExitFreesTheCacheAndReturnsTheExitCode()
    {
        CMiddle_Interface_LayerApp app = default;

        app.m_App.m_nExitCode = 3;
        // A real heap block lets btn free the cache, after which the global is null.
        Module.g_pThumbnailCache = (CThumbnailCache*)Module.malloc(1);
        Assert.Equal(3, Module.btn(&app));
        Assert.True(Module.g_pThumbnailCache == null);
        // A second exit finds no cache and still returns exit code 3.
        Assert.Equal(3, Module.btn(&app));
        Module.btk(&app);
    }

    [Fact]
    public void LocksCountOnTheModuleAndLeaveTheSection()
    {
        // bul reads the count without changing it, so the assertions that follow are relative to
        // whatever other cases left.
        int n = Module.bul(Module.wv);
        // The section has been entered twice by owner 7. The first leave only decrements, and the
        // second reaches 0 and clears the owner, as LeaveCriticalSection does.
        _RTL_CRITICAL_SECTION cs = new _RTL_CRITICAL_SECTION { RecursionCount = 2, OwningThread = (void*)7 };
        ATL.g lockInner = new ATL.g { m_pcs = &cs }, lockOuter = new ATL.g { m_pcs = &cs };

        // btx increments and btw decrements, and each returns the new count.
        Assert.Equal(n + 1, Module.btx(Module.wv));
        Assert.Equal(n + 2, Module.btx(Module.wv));
        Assert.Equal(n + 2, Module.bul(Module.wv));
        Assert.Equal(n + 1, Module.btw(Module.wv));
        Assert.Equal(n, Module.btw(Module.wv));

        Module.btu(&lockInner);
        Assert.Equal(1, cs.RecursionCount);
        Assert.True(cs.OwningThread == (void*)7);
        Module.btu(&lockOuter);
        Assert.Equal(0, cs.RecursionCount);
        Assert.True(cs.OwningThread == null);
    }

    /// <summary>
    /// Pins the string and returns the character index at which bug finds the file name.
    /// </summary>
    private static uint FileNameOffset(string strPath)
    {
        fixed (char* psz = strPath)
        {
            return Module.bug((ushort*)psz);
        }
    }

    [Fact]
    public void FileNameStartsAfterTheLastSeparator()
    {
        // The last backslash is at 6, giving 7. A slash or a colon also ends the directory, giving
        // 2, and no separator or a null pointer gives 0.
        Assert.Equal(7u, FileNameOffset("C:\\dir\\a.txt"));
        Assert.Equal(2u, FileNameOffset("d/a"));
        Assert.Equal(2u, FileNameOffset("C:a"));
        Assert.Equal(0u, FileNameOffset("a.txt"));
        Assert.Equal(0u, Module.bug(null));
        // The pair fills indexes 0 and 1 and the backslash is at 2, so the name starts at 3.
        Assert.Equal(3u, FileNameOffset("\uD83D\uDE00\\b"));    // a surrogate pair is two units
    }

    [Fact]
    public void LocaleIsJapaneseUnderJaJpAndTheLcidIsKept()
    {
        CultureInfo pCulture = CultureInfo.CurrentCulture;

        try
        {
            // g_lcid of 0 makes IsLocaleJapanese fetch the LCID and keep it.
            Module.g_lcid = 0;
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            Assert.Equal(0, Module.IsLocaleJapanese());
            CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
            // This is still 0, because the en-US LCID kept in g_lcid is not fetched again after
            // the culture changes.
            Assert.Equal(0, Module.IsLocaleJapanese());
            Module.g_lcid = 0;
            Assert.Equal(1, Module.IsLocaleJapanese());
            // 0x411 is the LCID of ja-JP.
            Assert.Equal(0x411u, Module.g_lcid);
        }
        finally
        {
            // Restoring both keeps later cases from seeing ja-JP or a kept LCID.
            CultureInfo.CurrentCulture = pCulture;
            Module.g_lcid = 0;
        }
    }

    private static uint WaitOnAnotherThread()
    {
        uint nResult = 0;
        Thread pThread = new Thread(() =>
        {
            // Mutex ownership is per thread, hence the new thread; a timeout of 0 returns at once,
            // and a successful wait releases so that the mutex stays free.
            nResult = Module.WaitForSingleObject(Module.auv, 0);
            if (nResult == 0)
            {
                Module.ReleaseMutex(Module.auv);
            }
        });

        pThread.Start();
        pThread.Join();
        return nResult;
    }

    [Fact]
    public void SharedMutexIsReleasedOnlyByItsTakerAndClosed()
    {
        CSyncManger own = default, other = default, late = default;

        // buq takes the shared mutex and marks own with m_bOwn set to 1.
        Assert.True(Module.buq(&own) == &own);
        Assert.Equal(1, own.m_bOwn);
        // other never took the mutex, so its bur leaves it held, and the probe times out.
        Module.bur(&other);
        Assert.Equal(0x102u, WaitOnAnotherThread());    // WAIT_TIMEOUT: still held
        // The taker's bur releases the mutex, so the probe gets WAIT_OBJECT_0.
        Module.bur(&own);
        Assert.Equal(0u, WaitOnAnotherThread());

        // but closes the handle in auv, and waits on it fail from then on.
        Module.but();
        Assert.Equal(0xFFFFFFFFu, Module.WaitForSingleObject(Module.auv, 0));    // WAIT_FAILED
        late.m_bOwn = 1;    // stale memory
        // With the handle closed, buq cannot take the mutex and sets the stale 1 back to 0.
        Module.buq(&late);
        Assert.Equal(0, late.m_bOwn);
    }

    [Fact]
    public void RepositoryAssignmentReturnsItsTarget()
    {
        CWinRepository a, b;

        // The structs are empty, so only the returned pointer is checked.
        Assert.True(Module.buo(&a, &b) == &a);
    }
}
