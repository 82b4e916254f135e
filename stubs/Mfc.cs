// Stand-in for the MFC types that Module reaches: only the fields that Module and the other
// stand-ins use.
using System.Runtime.InteropServices;

unsafe struct CPtrArray
{
    public void** m_pData;
    public int m_nSize;
    public int m_nMaxSize;
}

unsafe struct CByteArray
{
    public byte* m_pData;
    public int m_nSize;
    public int m_nMaxSize;
}

unsafe struct CUIntArray
{
    public uint* m_pData;
    public int m_nSize;
    public int m_nMaxSize;
}

// Bit 0 of m_nMode set: loading. m_hFile holds the System.IO.Stream that stands in for the
// archive's file.
struct CArchive
{
    public uint m_nMode;
    public GCHandle m_hFile;
}

unsafe struct COleDispatchDriver
{
    public void* m_lpDispatch;
    public int m_bAutoRelease;
}

struct CWinApp
{
    public int m_nExitCode;
}
