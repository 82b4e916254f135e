// Stand-in for the Windows SDK types that Module reaches: only the fields that Module and the
// other stand-ins use, at their Windows offsets.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Explicit)]
unsafe struct tagVARIANT
{
    [FieldOffset(0)]
    public ushort vt;
    [FieldOffset(8)]
    public ushort* bstrVal;
}

// The COM support class, which derives from VARIANT: the same layout.
struct _variant_t
{
    public tagVARIANT m_var;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
struct _GUID
{
}

unsafe struct _RTL_CRITICAL_SECTION
{
    public int RecursionCount;
    public void* OwningThread;
}
