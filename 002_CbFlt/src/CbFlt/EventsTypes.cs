/*
 * Declares the handler signatures for events raised by CallbackFilter, each taking the sender
 * first and mostly a file or directory name next. Most operations come in a pair: the ...C
 * delegate passes request values by ref so the handler can change them, and the ...N delegate
 * passes the same values by value together with an Int32 Status. Post... delegates pass Status but
 * still take UserContext by ref. Boolean parameters marked MarshalAs U1 are marshalled as one byte
 * when native code calls the delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace CbFlt
{
/// <summary>
/// Every ref parameter here is an output the handler may set, such as DeleteFile and
/// ProcessRequest. UserContext is an IntPtr the handler can write and later handlers of the same
/// file can receive.
/// </summary>
public delegate void CbFltCanFileBeDeletedEventC(CallbackFilter Sender, String FileName, ref Boolean DeleteFile,  ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltCanFileBeDeletedEventN(CallbackFilter Sender, String FileName, Int32 Status);
public delegate void CbFltCloseEnumerationEvent(CallbackFilter Sender, String DirectoryName, IntPtr EnumerationContext);
public delegate void CbFltCloseFileEventC(CallbackFilter Sender, String FileName, ref IntPtr UserContext);
public delegate void CbFltCloseFileEventN(CallbackFilter Sender, String FileName);
/// <summary>
/// Access, attribute, share and disposition values arrive by ref, so a handler can rewrite the
/// request before it is used. VirtualFile and ProcessRequest are flags the handler sets.
/// </summary>
public delegate void CbFltCreateFileEventC(CallbackFilter Sender, String FileName, ref UInt32 DesiredAccess, ref UInt32 FileAttributes, ref UInt16 ShareMode, ref UInt32 CreateOptions, ref UInt16 CreateDisposition, ref Boolean VirtualFile, ref Boolean ProcessRequest);
public delegate void CbFltCreateFileEventN(CallbackFilter Sender, String FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt16 ShareMode, UInt32 CreateOptions, UInt16 CreateDisposition, Int32 Status);
public delegate void CbFltDeleteVirtualFileEvent(CallbackFilter Sender, String FileName, ref IntPtr UserContext);
/// <summary>
/// Status arrives by value, while each field describing the entry is ref. The handler can fill in
/// an entry's metadata and report it through FileFound. EnumerationContext is also ref, so a
/// handler can store its own state in it, and CloseEnumerationEvent receives the same field by
/// value.
/// </summary>
public delegate void CbFltEnumerateDirectoryEventC(CallbackFilter Sender, String DirectoryName, String FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref Int64 EndOfFile, ref Int64 AllocationSize, ref Int64 FileId, ref UInt32 FileAttributes, Int32 Status, ref IntPtr UserContext, ref IntPtr EnumerationContext, ref Boolean FileFound);
public delegate void CbFltEnumerateDirectoryEventN(CallbackFilter Sender, String DirectoryName, String FileName, DateTime CreationTime, DateTime LastAccessTime, DateTime LastWriteTime, Int64 EndOfFile, Int64 AllocationSize, Int64 FileId, UInt32 FileAttributes, Int32 Status);
public delegate void CbFltFilterAttachEvent(CallbackFilter Sender);
public delegate void CbFltFilterAttachToFsVolumeEvent(CallbackFilter Sender,  String VolumeName);
public delegate void CbFltFilterDetachEvent(CallbackFilter Sender);
public delegate void CbFltFilterDetachFromFsVolumeEvent(CallbackFilter Sender,  String VolumeName);
public delegate void CbFltGetFileSizesEventN(CallbackFilter Sender, String FileName,  Int64 EndOfFile, Int64 AllocationSize,  Int32 Status);
public delegate void CbFltOpenFileEventC(CallbackFilter Sender, String FileName, ref UInt32 DesiredAccess, ref UInt32 FileAttributes, ref UInt16 ShareMode, ref UInt32 CreateOptions, ref UInt16 CreateDisposition, ref Boolean VirtualFile, ref Boolean RequestAccepted);
public delegate void CbFltOpenFileEventN(CallbackFilter Sender, String FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt16 ShareMode, UInt32 CreateOptions, UInt16 CreateDisposition, Int32 Status);
public delegate void CbFltPostCanFileBeDeletedEventC(CallbackFilter Sender, String FileName, Int32 Status, ref IntPtr UserContext);
public delegate void CbFltPostCreateFileEventC(CallbackFilter Sender, String FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt16 ShareMode, UInt32 CreateOptions, UInt16 CreateDisposition, Int32 Status, ref IntPtr UserContext);
public delegate void CbFltPostGetFileSizesEventC(CallbackFilter Sender, String FileName, ref Int64 EndOfFile, ref Int64 AllocationSize, Int32 Status, ref IntPtr UserContext);
public delegate void CbFltPostOpenFileEventC(CallbackFilter Sender, String FileName, UInt32 DesiredAccess, UInt32 FileAttributes, UInt16 ShareMode, UInt32 CreateOptions, UInt16 CreateDisposition, Int32 Status, ref IntPtr UserContext);
/// <summary>
/// Buffer is a managed array, so the handler sees the data as a copy in managed memory rather than
/// as a pointer. BytesToRead gives how much of it the operation covers.
/// </summary>
public delegate void CbFltPostReadFileEventC(CallbackFilter Sender, String FileName, Int64 Position, Byte[] Buffer, Int32 BytesToRead,  [MarshalAs(UnmanagedType.U1)] bool Cached, Int32 Status, ref IntPtr UserContext);
public delegate void CbFltPostRenameOrMoveFileEventC(CallbackFilter Sender, String FileName, String NewFileName, Int32 Status, ref IntPtr UserContext);
public delegate void CbFltPostWriteFileEventC(CallbackFilter Sender, String FileName, Int64 Position, Byte[] Buffer, Int32 BytesToWrite,  [MarshalAs(UnmanagedType.U1)] bool Cached, Int32 Status, ref IntPtr UserContext);
/// <summary>
/// Position and BytesToRead are ref, and Buffer is an array whose contents the handler can write. A
/// handler can therefore supply the data itself and change both the offset and the count.
/// </summary>
public delegate void CbFltReadFileEventC(CallbackFilter Sender, String FileName, ref Int64 Position, Byte[] Buffer, ref Int32 BytesToRead, [MarshalAs(UnmanagedType.U1)] Boolean Cached, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltReadFileEventN(CallbackFilter Sender, String FileName, Int64 Position, Int32 BytesToRead, Int32 Status);
public delegate void CbFltRenameOrMoveFileEventC(CallbackFilter Sender, String FileName, String NewFileName, ref Boolean ReplaceIfExists, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltRenameOrMoveFileEventN(CallbackFilter Sender, String FileName, String NewFileName,  Int32 Status);
/// <summary>
/// The replacement name comes back in three ref parameters: NewFileName holds the text,
/// NewFileNameLength its length, and UseNewFileName decides whether it is used at all.
/// </summary>
public delegate void CbFltReparseFileNameEvent(CallbackFilter Sender, String FileName, String ReparsedFileName, ref String NewFileName, ref UInt32 NewFileNameLength, ref Boolean UseNewFileName);
/// <summary>
/// The reparse data is an unmanaged pointer, so it must be read with Marshal methods. No more than
/// ReparseDataBufferLength bytes may be read from it, and as a UInt16 that length is at most 65535.
/// </summary>
public delegate void CbFltReparseWithTagEvent(CallbackFilter Sender, String FileName, UInt32 ReparseTag, IntPtr ReparseDataBuffer, UInt16 ReparseDataBufferLength);
public delegate void CbFltSetAllocationSizeEventC(CallbackFilter Sender, String FileName, ref Int64 AllocationSize, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltSetAllocationSizeEventN(CallbackFilter Sender, String FileName,  Int64 AllocationSize,  Int32 Status);
public delegate void CbFltSetEndOfFileEventC(CallbackFilter Sender, String FileName, ref Int64 EndOfFile, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltSetEndOfFileEventN(CallbackFilter Sender, String FileName, Int64 EndOfFile, Int32 Status);
public delegate void CbFltSetFileAttributesEventC(CallbackFilter Sender, String FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref Int32 FileAttributes, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltSetFileAttributesEventN(CallbackFilter Sender, String FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, Int32 FileAttributes, Int32 Status);
/// <summary>
/// SecurityDescriptor points to unmanaged memory of Length bytes. SecurityInformation gives which
/// parts of the descriptor the request covers.
/// </summary>
public delegate void CbFltSetFileSecurityEventC(CallbackFilter Sender, String FileName, UInt32 SecurityInformation, IntPtr SecurityDescriptor, UInt32 Length, ref Boolean ProcessRequest);
public delegate void CbFltSetFileSecurityEventN(CallbackFilter Sender, String FileName, UInt32 SecurityInformation, IntPtr SecurityDescriptor, UInt32 Length, Int32 Status);
/// <summary>
/// The control code is passed by value with a raw buffer pointer and its length, and there is no
/// Status or ref output.
/// </summary>
public delegate void CbFltUserFsRequestEventN(CallbackFilter Sender, String FileName, UInt32 UserFsControlCode, IntPtr Buffer, UInt32 BufferLength);
/// <summary>
/// This mirrors the read handler: Position and BytesToWrite are ref and Buffer holds the data to be
/// written, so the handler can change the offset, the count or the bytes.
/// </summary>
public delegate void CbFltWriteFileEventC(CallbackFilter Sender, String FileName, ref Int64 Position, Byte[] Buffer, ref Int32 BytesToWrite, [MarshalAs(UnmanagedType.U1)] Boolean Cached, ref IntPtr UserContext, ref Boolean ProcessRequest);
public delegate void CbFltWriteFileEventN(CallbackFilter Sender, String FileName, Int64 Position, Int32 BytesToWrite, Int32 Status);
}
