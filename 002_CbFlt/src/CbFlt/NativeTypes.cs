using System.Runtime.InteropServices;

namespace CbFlt
{
    /// <summary>
    /// A link of a circular doubly linked list; an empty list's head points to itself both ways.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _LIST_ENTRY
    {
        public _LIST_ENTRY* Flink;
        public _LIST_ENTRY* Blink;
    }

    /// <summary>
    /// Volume control block of a request, known to the driver only; the component holds a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CBFLT_VCB
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _SECURITY_ATTRIBUTES
    {
        public uint nLength;
        public void* lpSecurityDescriptor;
        public int bInheritHandle;
    }
}
