using System.Runtime.InteropServices;

internal partial class Module
{
    public static unsafe ATL.CAtlModule* wv;
    /// <summary>
    /// The mutex that buq, bur and but share.
    /// </summary>
    public static unsafe void* auv;
    public static unsafe CThumbnailCache* g_pThumbnailCache;
    public static uint g_lcid;

    static unsafe Module()
    {
        wv = (ATL.CAtlModule*)NativeMemory.AllocZeroed((nuint)sizeof(ATL.CAtlModule));
        auv = CreateMutexW(null, 0, null);
    }

    /// <summary>
    /// The cache's destructor: the cache holds nothing to free here.
    /// </summary>
    public static unsafe void bve(CThumbnailCache* p)
    {
    }
}
