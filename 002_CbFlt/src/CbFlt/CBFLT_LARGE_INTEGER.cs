/*
 * Defines the value types this filter's API exchanges: a 64-bit integer that can also be read as
 * two 32-bit halves, and enums for access flags, callback and notification flags, driver service
 * states and filter mode. The flag enums use separate bits, so values can be combined with bitwise
 * OR. None of them has the Flags attribute, so ToString prints a combined value as a number rather
 * than as names.
 */
using System;
using System.Runtime.InteropServices;

namespace CbFlt
{
    [StructLayout(LayoutKind.Explicit, Pack = 8)]
  public struct CBFLT_LARGE_INTEGER
    {
        [FieldOffset(0)]
        public UInt32 LowPart;
        [FieldOffset(4)]
        public Int32 HighPart;
        /// <summary>
        /// QuadPart shares its eight bytes with LowPart and HighPart. On a little-endian machine,
        /// setting QuadPart to 0x100000002 makes LowPart 2 and HighPart 1.
        /// </summary>
        [FieldOffset(0)]
        public Int64 QuadPart;
    }
    public enum CbFltAccessFlags
    {
        /// <summary>
        /// Minus one has every bit set, so this value covers all three access bits at once.
        /// </summary>
        ClearAccessFlags = -1,
        DeleteProtect = 4,
        WriteOnly = 2,
        ReadOnly = 1
    }
    public enum CbFltCallbackFlags
    {
        ClearCallbackFlags = -1,
        /// <summary>
        /// The notify bits sit in the low half of the word and the callback bits in the high half,
        /// so the two groups never overlap.
        /// </summary>
        UserFsRequestNotify = 8192,
        ReparseTagCallback = 4096,
        /// <summary>
        /// 0x80000000 is greater than int.MaxValue, so the unchecked cast is needed; the stored
        /// value is int.MinValue.
        /// </summary>
        GetSizesCallback = unchecked((int)0x80000000),
        ReparseFileNameCallback = 0x40000000,
        PostWriteCallback = 0x20000000,
        PostReadCallback = 0x08000000,
        SetSecurityCallback = 0x04000000,
        CloseCallback = 0x02000000,
        OpenCallback = 0x01000000,
        EnumerateDirectoryCallback = 0x00800000,
        SetBasicInfoCallback = 0x00400000,
        DeleteCallback = 0x00200000,
        SetSizesCallback = 0x00100000,
        RenameCallback = 0x00080000,
        CreateCallback = 0x00040000,
        WriteCallback = 0x00020000,
        ReadCallback = 0x00010000,
        GetSizesNotify = 0x00000800,
        SetSecurityNotify = 0x00000400,
        CloseNotify = 0x00000200,
        OpenNotify = 0x00000100,
        EnumerateDirectoryNotify = 0x00000080,
        SetBasicInfoNotify = 0x00000040,
        DeleteNotify = 0x00000020,
        SetSizesNotify = 0x00000010,
        RenameNotify = 0x00000008,
        CreateNotify = 0x00000004,
        WriteNotify = 0x00000002,
        ReadNotify = 0x00000001
    }

    public enum CbFltDriverState
    {
        /// <summary>
        /// These values follow the numbering of the Windows service states, from 1 for stopped to 7
        /// for paused.
        /// </summary>
        CBFLT_SERVICE_PAUSED = 7,
        CBFLT_SERVICE_PAUSE_PENDING = 6,
        CBFLT_SERVICE_CONTINUE_PENDING = 5,
        CBFLT_SERVICE_RUNNING = 4,
        CBFLT_SERVICE_STOP_PENDING = 3,
        CBFLT_SERVICE_START_PENDING = 2,
        CBFLT_SERVICE_STOPPED = 1
    }

    public enum CbFltFilterMode
    {
        MiniFilterMode = 1,
        /// <summary>
        /// Because LegacyMode is 0, default(CbFltFilterMode) and any field left uninitialised read
        /// as LegacyMode.
        /// </summary>
        LegacyMode = 0
    }
}
