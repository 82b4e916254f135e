using System.Runtime.InteropServices;

/// <summary>
/// The log settings, in the order that blo archives them.
/// </summary>
struct CEmaLog
{
    public ATL.e m_strTrace;
    public ATL.e m_strInfo;
    public ATL.e m_strFilePath;
    public ATL.e m_strRealTimeServerIP;
    public ATL.e m_strRealTimeEMAId;
    public ATL.e m_strLogType;
    public ATL.e m_strPath;
}

/// <summary>
/// The reference count is the ATL.hd view's, 8 bytes in; the objects' list is 12 bytes in (bor).
/// </summary>
[StructLayout(LayoutKind.Explicit)]
struct CEmaObjects
{
    [FieldOffset(8)]
    public int m_dwRef;
    [FieldOffset(12)]
    public CPtrArray m_aObjects;
}

/// <summary>
/// The reference count is the ATL.he view's, 4 bytes in.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
struct CEmaPageProperties
{
    [FieldOffset(4)]
    public int m_dwRef;
}

struct CAcroApp
{
    public COleDispatchDriver m_Driver;
}

struct CMiddle_Interface_LayerApp
{
    public CWinApp m_App;
}

struct CThumbnailCache
{
}

struct CWinRepository
{
}

struct CSyncManger
{
    public int m_bOwn;
}
