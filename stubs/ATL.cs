// Stand-in for the ATL types that Module reaches: only the fields that Module and the other
// stand-ins use, at the offsets that Module's routines read.
using System.Runtime.InteropServices;

namespace ATL
{
    // CSimpleStringT: the characters and their length.
    unsafe struct h
    {
        public ushort* m_pszData;
        public int m_nDataLength;
    }

    // CStringT, which derives from CSimpleStringT: the same CString seen through its other type.
    struct e
    {
        public h m_str;
    }

    unsafe struct CComBSTR
    {
        public ushort* m_str;
    }

    // CTempBuffer<char>: the data pointer.
    unsafe struct gl
    {
        public sbyte* m_p;
    }

    // CTempBuffer<wchar_t>: the data pointer.
    unsafe struct gm
    {
        public ushort* m_p;
    }

    // IDispatchImpl of CEmaObjects.
    struct gs
    {
    }

    // IDispatchImpl of CEmaPageProperties.
    struct hc
    {
    }

    // CComObjectRootEx of CEmaObjects.
    [StructLayout(LayoutKind.Explicit)]
    struct hd
    {
        [FieldOffset(8)]
        public int m_dwRef;
    }

    // CComObjectRootEx of CEmaPageProperties.
    [StructLayout(LayoutKind.Explicit)]
    struct he
    {
        [FieldOffset(4)]
        public int m_dwRef;
    }

    // CComCritSecLock: the section that it holds.
    unsafe struct g
    {
        public _RTL_CRITICAL_SECTION* m_pcs;
    }

    [StructLayout(LayoutKind.Explicit)]
    struct CAtlModule
    {
        [FieldOffset(8)]
        public int m_nLockCnt;
    }

    struct COleDateTime
    {
        public double m_dt;
        public int m_status;
    }
}
