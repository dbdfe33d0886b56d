using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
namespace CbFlt
{
        /// <summary>
        /// Base class that represents Easy-Flt Callback Filter component.
        /// Allow to intercept different IO requests.
        /// </summary>
        [ToolboxItem(true)]
        [ToolboxBitmap(typeof(CallbackFilter))]
        public partial class CallbackFilter : Component
        {
                /// <summary>
                /// Initialization key
                /// </summary>
                private static string mLicenseKey = string.Empty;
                /// <summary>
                /// Extra buffer size for writes
                /// </summary>
                private ushort mWriteBufferExtraSize = 0;
                /// <summary>
                /// General filter Id
                /// </summary>
                private uint mFilterId = 0xffffffff;
                /// <summary>
                /// Filter active flag
                /// </summary>
                private bool mFilterActive;
                /// <summary>
                /// Use System Cache or not flag
                /// </summary>
                private bool mUseSystemCache;
                /// <summary>
                /// Serialize callbacks flag
                /// </summary>
                private bool mSerializeCallbacks;
                /// <summary>
                /// Process cached callbacks flag
                /// </summary>
                private bool mProcessCachedCallbacks;
                /// <summary>
                /// Process requests that was failed in pre callbacks
                /// </summary>
                private bool mProcessFailedRequests;
                /// <summary>
                /// whether to resolve Volume Drive Letter from NT dev name or not
                /// </summary>
                private bool mResolveNtDeviceName;
                /// <summary>
                /// User defined value for Volume Control Block VCB
                /// </summary>
                private IntPtr mVCB;
                /// <summary>
                /// Minimal amount of threads
                /// </summary>
                private uint mMinWorkerThreadCount = 0;
                /// <summary>
                /// Maximal amount of threads
                /// </summary>
                private uint mMaxWorkerThreadCount = 0;
                /// <summary>
                /// Rule List associated with the filter
                /// </summary>
                unsafe private _LIST_ENTRY* mListHead;
                /// <summary>
                /// User defined tag
                /// </summary>
                private object mTag;
                /// <summary>
                /// CB Event for IRP_MJ_CREATE in C language
                /// </summary>
                private CbFltCreateFileEventC mOnCreateFileC;
                /// <summary>
                /// CB Event for IRP_MJ_CREATE, Post opeartion in C language
                /// </summary>
                private CbFltPostCreateFileEventC mOnPostCreateFileC;
                /// <summary>
                /// CB Event for Set Allocation Size in C language
                /// </summary>
                private CbFltSetAllocationSizeEventC mOnSetAllocationSizeC;
                /// <summary>
                /// CB Event for Set End Of File in C language
                /// </summary>
                private CbFltSetEndOfFileEventC mOnSetEndOfFileC;
                /// <summary>
                /// CB Event for Set File Attributes in C language
                /// </summary>
                private CbFltSetFileAttributesEventC mOnSetFileAttributesC;
                /// <summary>
                /// CB Event for Can File Be Deleted in C language
                /// </summary>
                private CbFltCanFileBeDeletedEventC mOnCanFileBeDeletedC;
                /// <summary>
                /// CB Event for Can File Be Deleted, Post operation in C language
                /// </summary>
                private CbFltPostCanFileBeDeletedEventC mOnPostCanFileBeDeletedC;
                /// <summary>
                /// CB Event for Rename Or Move File in C language
                /// </summary>
                private CbFltRenameOrMoveFileEventC mOnRenameOrMoveFileC;
                /// <summary>
                /// CB Event for Rename Or Move File, Post operation in C language
                /// </summary>
                private CbFltPostRenameOrMoveFileEventC mOnPostRenameOrMoveFileC;
                /// <summary>
                /// CB Event for Read File in C language
                /// </summary>
                private CbFltReadFileEventC mOnReadFileC;
                /// <summary>
                /// CB Event for Read File, Post operation in C language
                /// </summary>
                private CbFltPostReadFileEventC mOnPostReadFileC;
                /// <summary>
                /// CB Event for Write File in C language
                /// </summary>
                private CbFltWriteFileEventC mOnWriteFileC;
                /// <summary>
                /// CB Event for Write File, Post operation in C language
                /// </summary>
                private CbFltPostWriteFileEventC mOnPostWriteFileC;
                /// <summary>
                /// CB Event for Enumerate Directory in C language
                /// </summary>
                private CbFltEnumerateDirectoryEventC mOnEnumerateDirectoryC;
                /// <summary>
                /// CB Event for Open File in C language
                /// </summary>
                private CbFltOpenFileEventC mOnOpenFileC;
                /// <summary>
                /// CB Event for Open File Post operation in C language
                /// </summary>
                private CbFltPostOpenFileEventC mOnPostOpenFileC;
                /// <summary>
                /// CB Event for File Close operation in C language
                /// </summary>
                private CbFltCloseFileEventC mOnCloseFileC;
                /// <summary>
                /// CB Event for Set File Security operation in C language
                /// </summary>
                private CbFltSetFileSecurityEventC mOnSetFileSecurityC;
                /// <summary>
                /// CB Event for Post Get File Sizes operation in C language
                /// </summary>
                private CbFltPostGetFileSizesEventC mOnPostGetFileSizesC;
                /// <summary>
                /// CB Event for Create File in Native C language
                /// </summary>
                private CbFltCreateFileEventN mOnCreateFileN;
                /// <summary>
                /// CB Event for Set Allocation Size File in Native C language
                /// </summary>
                private CbFltSetAllocationSizeEventN mOnSetAllocationSizeN;
                /// <summary>
                /// CB Event for Set End Of File in Native C language
                /// </summary>
                private CbFltSetEndOfFileEventN mOnSetEndOfFileN;
                /// <summary>
                /// CB Event for Set File Atrributes in Native C language
                /// </summary>
                private CbFltSetFileAttributesEventN mOnSetFileAttributesN;
                /// <summary>
                /// CB Event for Can File Be Deleted in Native C language
                /// </summary>
                private CbFltCanFileBeDeletedEventN mOnCanFileBeDeletedN;
                /// <summary>
                /// CB Event for Rename Or Move File in Native C language
                /// </summary>
                private CbFltRenameOrMoveFileEventN mOnRenameOrMoveFileN;
                /// <summary>
                /// CB Event for Read File in Native C language
                /// </summary>
                private CbFltReadFileEventN mOnReadFileN;
                /// <summary>
                /// CB Event for Write File in Native C language
                /// </summary>
                private CbFltWriteFileEventN mOnWriteFileN;
                /// <summary>
                /// CB Event for Enumerate Directory in Native C language
                /// </summary>
                private CbFltEnumerateDirectoryEventN mOnEnumerateDirectoryN;
                /// <summary>
                /// CB Event for Open File in Native C language
                /// </summary>
                private CbFltOpenFileEventN mOnOpenFileN;
                /// <summary>
                /// CB Event for Close File in Native C language
                /// </summary>
                private CbFltCloseFileEventN mOnCloseFileN;
                /// <summary>
                /// CB Event for Set File Security in Native C language
                /// </summary>
                private CbFltSetFileSecurityEventN mOnSetFileSecurityN;
                /// <summary>
                /// CB Event for Get File Sizes in Native C language
                /// </summary>
                private CbFltGetFileSizesEventN mOnGetFileSizesN;
                /// <summary>
                /// CB Event for Close Enumeration Query
                /// </summary>
                private CbFltCloseEnumerationEvent mOnCloseEnumeration;
                /// <summary>
                /// CB Event for File System Filter Attachment for a particular instance
                /// </summary>
                private CbFltFilterAttachEvent mOnFilterAttach;
                /// <summary>
                /// CB Event for File System Filter Detachment for a particular instance
                /// </summary>
                private CbFltFilterDetachEvent mOnFilterDetach;
                /// <summary>
                /// CB Event for File System Filter Attachment to Fs Volume: Mount requests and others
                /// </summary>
                private CbFltFilterAttachToFsVolumeEvent mOnFilterAttachToFsVolume;
                /// <summary>
                /// CB Event for File System Filter Detachment from Fs Volume: Dismount requests and others
                /// </summary>
                private CbFltFilterDetachFromFsVolumeEvent mOnFilterDetachFromFsVolume;
                /// <summary>
                /// CB Event for file name reparsing.
                /// </summary>
                private CbFltReparseFileNameEvent mOnReparseFileName;
                /// <summary>
                /// CB Event for tagged reparsing.
                /// </summary>
                private CbFltReparseWithTagEvent mOnReparseWithTag;
                /// <summary>
                /// CB Event for FSCTLs, IOCTLs, INTERNAL IOCTLs - any custom type of request
                /// </summary>
                private CbFltUserFsRequestEventN mOnUserFsRequest;
                /// <summary>
                /// Callback that requests the service to delete the virtual file
                /// </summary>
                private CbFltDeleteVirtualFileEvent mOnDeleteVirtualFile;

                /// <summary>
                /// Filter present
                /// </summary>
                [return: MarshalAs(UnmanagedType.U1)]
                bool GetFilterPresent()
                {
                        return mFilterActive;
                }

                /// <summary>
                /// Assert routine - check if the filter is active.
                /// </summary>
                protected void CheckActive()
                {
                        if (!mFilterActive)
                                throw new ECBFltError("Filter is not active");
                }
                /// <summary>
                /// Assert routine - check if the filter is inactive.
                /// </summary>
                protected void CheckInactive()
                {
                        if (mFilterActive)
                                throw new ECBFltError("Filter is active");
                }

                /// <summary>
                /// Constructor
                /// </summary>
                unsafe public CallbackFilter()
                {
                        mWriteBufferExtraSize = 0;
                        mFilterId = 0xffffffff;
                        mFilterActive = false;
                        mSerializeCallbacks = false;
                        mProcessCachedCallbacks = false;
                        mProcessFailedRequests = false;
                        mResolveNtDeviceName = true;
                        mVCB = IntPtr.Zero;
                        mMinWorkerThreadCount = 0;
                        mMaxWorkerThreadCount = 0;

                        // The rule cache's list head lives in native memory, not on the managed
                        // heap. Only Cleanup releases it, through Module1.delete.
                        mListHead = (_LIST_ENTRY*)(Module1.@new((uint)sizeof(_LIST_ENTRY)));
                        mTag = null;
                        bool isoK = false;
                        try
                        {
                                mOnCreateFileC = null;
                                mOnPostCreateFileC = null;
                                mOnSetAllocationSizeC = null;
                                mOnSetEndOfFileC = null;
                                mOnSetFileAttributesC = null;
                                mOnCanFileBeDeletedC = null;
                                mOnPostCanFileBeDeletedC = null;
                                mOnRenameOrMoveFileC = null;
                                mOnPostRenameOrMoveFileC = null;
                                mOnReadFileC = null;
                                mOnPostReadFileC = null;
                                mOnWriteFileC = null;
                                mOnPostWriteFileC = null;
                                mOnEnumerateDirectoryC = null;
                                mOnOpenFileC = null;
                                mOnPostOpenFileC = null;
                                mOnCloseFileC = null;
                                mOnSetFileSecurityC = null;
                                mOnPostGetFileSizesC = null;

                                mOnCreateFileN = null;
                                mOnSetAllocationSizeN = null;
                                mOnSetEndOfFileN = null;
                                mOnSetFileAttributesN = null;
                                mOnCanFileBeDeletedN = null;
                                mOnRenameOrMoveFileN = null;
                                mOnReadFileN = null;
                                mOnWriteFileN = null;
                                mOnEnumerateDirectoryN = null;
                                mOnOpenFileN = null;
                                mOnCloseFileN = null;
                                mOnSetFileSecurityN = null;
                                mOnGetFileSizesN = null;
                                mOnCloseEnumeration = null;
                                mOnFilterAttach = null;
                                mOnFilterDetach = null;
                                mOnFilterAttachToFsVolume = null;
                                mOnFilterDetachFromFsVolume = null;
                                mOnReparseFileName = null;
                                mOnReparseWithTag = null;
                                mOnUserFsRequest = null;
                                mOnDeleteVirtualFile = null;
                                // empty rule list
                                _LIST_ENTRY* list = mListHead;
                                // An empty circular list has a head whose Blink and Flink both
                                // point to itself. The cache routines that add, remove or clear
                                // rules walk from this head, so it must be set up before any rule
                                // call.
                                list->Blink = list;
                                list->Flink = list;

                                isoK = true;
                        }
                        finally
                        {
                                // If anything before isoK = true throws, the partly built
                                // component is disposed through the base class, and the exception
                                // still propagates.
                                if (!isoK)
                                        base.Dispose(true);
                        }
                }
                /// <summary>
                /// Cleanup
                /// </summary>
                unsafe private void Cleanup()
                {
                        // Cleanup2 must run first. It detaches the filter and clears both rule
                        // kinds from the cache by walking mListHead, so deleting the head first
                        // would leave those calls walking freed memory. A second call finds the
                        // head already freed and set to null, and does nothing.
                        if (mListHead == null)
                                return;
                        Cleanup2();
                        Module1.delete(mListHead);
                        mListHead = null;
                }
                /// <summary>
                /// Cleanup
                /// </summary>
                private void Cleanup2()
                {
                        // shutdown protective filter
                        if (Active)
                                DetachFilter();
                        // While the filter is inactive, these calls only empty the cache list.
                        // While it is active, they also clear the rules held by the driver.
                        DeleteAllFilterRules();
                        DeleteAllPassThroughRules();
                }

                /// <summary>
                /// Set registration key for the control. 
                /// Required to change 'static' data of the control.
                /// </summary>
                public static void SetRegistrationKey(string key)
                {
                        // The key is static, so every instance in the process shares it. It is
                        // read at each native call that takes it, so it must be set before those
                        // calls, and a later change affects all instances.
                        mLicenseKey = key;
                }
                

                /// <summary>
                /// Detach the callback filter from the driver
                /// </summary>
                public void DetachFilter()
                {
                        DetachFilterInternal(false);
                }
                
                /// <summary>
                /// Detach the callback filter from the driver.
                /// </summary>
                /// <param name="WaitForCompletion">
                /// true if the method shall wait until all pending requests are complete.
                /// If false - the method returns without waiting for pending requests complete.
                /// </param>
                public void DetachFilterEx([MarshalAs(UnmanagedType.U1)] bool WaitForCompletion)
                {
                        DetachFilterInternal(WaitForCompletion);
                }
                
                /// <summary>
                /// Add NTFS/FAT reparse point rule for the filter. The filter will reparse all file name requests according ot the rules
                /// </summary>
                /// <param name="Mask">File object name mask to be reparsed</param>
                /// <param name="ReparseMask">A template object to be reparsed to</param>
                /// <param name="ProductName">Product name</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool AddReparseFileNameRule(String Mask, String ReparseMask, string ProductName)
                {
                        // Each string is copied to unmanaged memory for the native call. The Mask
                        // and ReparseMask copies are UTF-16, and the ProductName and key copies
                        // are ANSI. All four are freed after the call returns.
                        char* pMask = (char*)(Marshal.StringToHGlobalUni(Mask)).ToPointer();
                        char* pReparse = (char*)Marshal.StringToHGlobalUni(ReparseMask).ToPointer();
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        sbyte* pKey = (sbyte*)Marshal.StringToHGlobalAnsi(mLicenseKey).ToPointer();
                        // Any nonzero native result counts as success.
                        byte ret = (byte)((Module1.CbFltAddReparsePointRule(pMask, pReparse, pPath, pKey) == 0) ? 0 : 1);
                        Marshal.FreeHGlobal((IntPtr)pMask);
                        Marshal.FreeHGlobal((IntPtr)pReparse);
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        Marshal.FreeHGlobal((IntPtr)pKey);
                        return ret != 0;
                }
                /// <summary>
                /// Delete NTFS/FAT reparse point rule for the filter.
                /// </summary>
                /// <param name="Mask">File object name mask to be deleted</param>
                /// <param name="ProductName">Product name</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool DeleteReparseFileNameRule(string Mask, string ProductName)
                {
                        char* pMask = (char*)(Marshal.StringToHGlobalUni(Mask)).ToPointer();
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        sbyte* pKey = (sbyte*)Marshal.StringToHGlobalAnsi(mLicenseKey).ToPointer();
                        byte ret = (byte)((Module1.CbFltDeleteReparsePoint(pMask, pPath, pKey) == 0) ? 0 : 1);
                        Marshal.FreeHGlobal((IntPtr)pMask);
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        Marshal.FreeHGlobal((IntPtr)pKey);
                        return ret != 0;
                }
                /// <summary>
                /// Delete all reparse rule for a filter product
                /// </summary>
                /// <param name="ProductName">product name to clean up</param>
                public unsafe void DeleteAllReparseFileNameRules(string ProductName)
                {
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        sbyte* pKey = (sbyte*)Marshal.StringToHGlobalAnsi(mLicenseKey).ToPointer();
                        Module1.CbFltDeleteAllReparsePoints(pPath, pKey);
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        Marshal.FreeHGlobal((IntPtr)pKey);
                }

                /// <summary>
                /// Adds default rule  
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="AccessFlag">access rights to be denied</param>
                /// <param name="ProductName">Product name</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool AddFilterDefaultRule(string Mask, CbFltAccessFlags AccessFlag, string ProductName)
                {
                        char* pMask = (char*)(Marshal.StringToHGlobalUni(Mask)).ToPointer();
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        // Success here means the native result is exactly 1. This is stricter than
                        // the rule calls below, where any nonzero value counts.
                        bool ret = (1 == Module1.CbFltAddDefaultRule(pMask, (uint)AccessFlag, pPath));
                        Marshal.FreeHGlobal((IntPtr)pMask);
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        return ret;
                }
                /// <summary>
                /// Deletes default rule  
                /// </summary>
                /// <param name="Mask">File object name mask to be deleted</param>
                /// <param name="AccessFlag">access mode</param>
                /// <param name="ProductName">Product name</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool DeleteFilterDefaultRule(string Mask, CbFltAccessFlags AccessFlag, string ProductName)
                {
                        char* pMask = (char*)(Marshal.StringToHGlobalUni(Mask)).ToPointer();
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        bool ret = (1 == Module1.CbFltDeleteDefaultRule(pMask, (uint)AccessFlag, pPath));
                        Marshal.FreeHGlobal((IntPtr)pMask);
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        return ret;
                }
                /// <summary>
                /// GetFilterDefaultCount tells whether default rules were set.
                /// </summary>
                /// <param name="ProductName">Product name</param>
                /// <returns>1 when default rules exist or 0 otherwise</returns>
                unsafe public int GetFilterDefaultCount(string ProductName)
                {
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        // The native call returns the number of default rules.
                        byte ret = (Module1.CbFltGetDefaultRulesCount(pPath) > 0) ? (byte)1 : (byte)0;
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        return ret;
                }
                /// <summary>
                /// DisableDefaultRules disables all default rules (file objects that are 
                /// delivered to requestor).
                /// </summary>
                /// <param name="ProductName">Product name specified in AddFilterDefaultRule</param>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool DisableDefaultRules(string ProductName)
                {
                        sbyte* pPath = (sbyte*)Marshal.StringToHGlobalAnsi(ProductName).ToPointer();
                        // As with the other default-rule calls, only a native result of exactly 1
                        // counts as success.
                        bool ret = (1 == Module1.CbFltDisableDefaultRules(pPath)) ? true : false;
                        Marshal.FreeHGlobal((IntPtr)pPath);
                        return ret;
                }

                /// <summary>
                /// Add new denial access filter rule. Only access related events will be processed
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="AccessFlag">access rights to be denied</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool AddFilterAccessRule(string Mask, CbFltAccessFlags AccessFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        bool reply;
                        // While inactive, the rule is stored in the local cache list. While
                        // active, it goes straight to the driver under mFilterId. The trailing 1
                        // marks a filter (deny) rule; 2 marks a pass-through rule, matching the
                        // kind that GetFilterRuleExInt reads back.
                        if (!mFilterActive)
                        {
                                reply = ((Module1.CbFltAcceptRuleToCache(mListHead, charsMask, null, (uint)AccessFlag, 0, 1)) == 0) ? false : true;
                        }
                        else
                        {
                                reply = ((Module1.CbFltAcceptRule(mFilterId, charsMask, (uint)AccessFlag, 0)) == 0) ? false : true;
                        }
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Add new denial access filter rule. Only access related events will be processed
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="EaName">Specify IO_STTACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="AccessFlag">access rights to be denied</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool AddFilterAccessRuleEx(string Mask, string EaName, CbFltAccessFlags AccessFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        IntPtr pagedEaName = Marshal.StringToHGlobalUni(EaName);
                        sbyte* charsEaName = (sbyte*)(pagedEaName.ToPointer());
                        int retVal;
                        if (!mFilterActive)
                        {
                                retVal = (Module1.CbFltAcceptRuleToCache(mListHead, charsMask, charsEaName, (uint)AccessFlag, 0, 1));
                        }
                        else
                        {
                                // StringToHGlobalUni returns IntPtr.Zero for a null string. A null
                                // EaName therefore yields a null pointer here and selects the
                                // plain AcceptRule call, and freeing IntPtr.Zero below does
                                // nothing.
                                if (charsEaName != null)
                                        retVal = (Module1.CbFltAcceptRuleEx(mFilterId, 1, charsMask, charsEaName, (uint)AccessFlag, 0));
                                else
                                        retVal = (Module1.CbFltAcceptRule(mFilterId, charsMask, (uint)AccessFlag, 0));
                        }
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        Marshal.FreeHGlobal((IntPtr)charsEaName);
                        return ((retVal) == 0) ? false : true;
                }
                /// <summary>
                /// Add new denial callback filter rule. Only callback related events will be processed
                /// When the filter is active, post callbacks for IRP_MJ_READ, IRP_MJ_WRITE are added
                /// if the post read/write handlers are assigned.
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="CallbackFlag">callback</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool AddFilterCallbackRule(string Mask, CbFltCallbackFlags CallbackFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        bool reply;
                        if (!mFilterActive)
                        {
                                // Cached callback rules are stored with exactly the flags the
                                // caller gave. The post read/write flags are added only in the
                                // active branch.
                                reply = ((Module1.CbFltAcceptRuleToCache(mListHead, charsMask, null, 0, (uint)CallbackFlag, 1)) == 0) ? false : true;
                        }
                        else
                        {
                                // Now we will add standard read and write complementaries. Their base is to provide proper cleanup
                                if (mOnPostReadFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;
                                if (mOnPostWriteFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                                reply = ((Module1.CbFltAcceptRule(mFilterId, charsMask, 0, (uint)CallbackFlag)) == 0) ? false : true;
                        }
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Add new denial callback filter rule. Only callback related events will be processed
                /// When the filter is active, post callbacks for IRP_MJ_READ, IRP_MJ_WRITE are added
                /// if the post read/write handlers are assigned.
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="EaName">Specify IO_STTACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="CallbackFlag">callback</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool AddFilterCallbackRuleEx(string Mask, string EaName, CbFltCallbackFlags CallbackFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        IntPtr pagedEaName = Marshal.StringToHGlobalUni(EaName);
                        sbyte* charsEaName = (sbyte*)(pagedEaName.ToPointer());
                        int retVal;
                        if (!mFilterActive)
                                retVal = Module1.CbFltAcceptRuleToCache(mListHead, charsMask, charsEaName, 0, (uint)CallbackFlag, 1);
                        else
                        {
                                // Now we will add standard read and write complementaries. Their base is to provide proper cleanup
                                if (mOnPostReadFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;
                                if (mOnPostWriteFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                                // A null EaName gives a null pointer, so the rule is sent without
                                // an EA name through AcceptRule.
                                if (charsEaName != null)
                                        retVal = Module1.CbFltAcceptRuleEx(mFilterId, 1, charsMask, charsEaName, 0, (uint)CallbackFlag);
                                else
                                        retVal = Module1.CbFltAcceptRule(mFilterId, charsMask, 0, (uint)CallbackFlag);
                        }

                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        Marshal.FreeHGlobal((IntPtr)charsEaName);

                        return ((retVal) == 0) ? false : true;
                }
                /// <summary>
                /// Deletes filter rule.
                /// </summary>
                /// <param name="Mask">File object name mask to be deleted</param>
                /// <param name="AccessFlag">access flag to be deleted</param>
                /// <param name="CallbackFlag">callback flag to be deleted</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool DeleteFilterRule(string Mask, CbFltAccessFlags AccessFlag, CbFltCallbackFlags CallbackFlag)
                {
                        bool reply = true;
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        // The driver is touched only while active, but the rule is always removed
                        // from the cache as well. Without that step, the cached copy would still
                        // be there when the cache is next used. The returned status reflects only
                        // the driver call and is true when inactive.
                        if (mFilterActive)
                        {
                                reply = (Module1.CbFltRemoveRuleByMask(mFilterId, 1, charsMask, (uint)AccessFlag, (uint)CallbackFlag) == 0) ? false : true;
                        }
                        Module1.CbFltRemoveRuleByMaskFromCache(mListHead, charsMask, (uint)AccessFlag, (uint)CallbackFlag, 1);
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Obtains filter rule given its index
                /// </summary>
                /// <param name="Index">Rule index</param>
                /// <param name="Mask">File object name mask to be retrieved</param>
                /// <param name="EaName">mask's IO_STACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="AccessFlags">access mode</param>
                /// <param name="CallbackFlags">callback mode</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public bool GetFilterRuleEx(int Index, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
                {
                        // The 1 selects filter rules. GetPassThroughRule and GetPassThroughRuleEx
                        // pass 2 to read pass-through rules from the same helper.
                        return GetFilterRuleExInt(Index, 1, out Mask, out EaName, out AccessFlags, out CallbackFlags);
                }
                /// <summary>
                /// Deletes all filter rules from the control.
                /// </summary>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool DeleteAllFilterRules()
                {
                        bool reply = true;
                        if (mFilterActive)
                                reply = (Module1.CbFltDeclineAllRules(mFilterId, 1) == 0) ? false : true;
                        Module1.CbFltDeclineAllRulesFromCache(mListHead, 1);
                        return reply;
                }
                /// <summary>
                /// Add new pass-through (same as denial filter rule but rather pay request) access filter rule. 
                /// Only access related events will be processed.
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="AccessFlag">access mode to be pass-throughed</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool AddPassThroughAccessRule(string Mask, CbFltAccessFlags AccessFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        bool reply;
                        if (!mFilterActive)
                        {
                                // Same caching scheme as the filter rules, with rule kind 2 for
                                // pass-through.
                                reply = ((Module1.CbFltAcceptRuleToCache(mListHead, charsMask, null, (uint)AccessFlag, 0, 2)) == 0) ? false : true;
                        }
                        else
                        {
                                // A null EA name goes to AcceptRuleEx directly, because there is
                                // no separate plain call for pass-through rules.
                                reply = ((Module1.CbFltAcceptRuleEx(mFilterId, 2, charsMask, null, (uint)AccessFlag, 0)) == 0) ? false : true;
                        }
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Add new pass-through (same as denial filter rule but rather pay request) access filter rule. 
                /// Only access related events will be processed.
                /// </summary>
                /// <param name="Mask">File object name mask associated to be denied/allowed</param>
                /// <param name="EaName">Specify IO_STTACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="AccessFlag">access mode to be pass-throughed</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool AddPassThroughAccessRuleEx(string Mask, string EaName, CbFltAccessFlags AccessFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        IntPtr pagedEaName = Marshal.StringToHGlobalUni(EaName);
                        sbyte* charsEaName = (sbyte*)(pagedEaName.ToPointer());
                        int result = 0;
                        if (!mFilterActive)
                        {
                                result = Module1.CbFltAcceptRuleToCache(mListHead, charsMask, charsEaName, (uint)AccessFlag, 0, 2);
                        }
                        else
                        {
                                result = Module1.CbFltAcceptRuleEx(mFilterId, 2, charsMask, charsEaName, (uint)AccessFlag, 0);
                        }

                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        Marshal.FreeHGlobal((IntPtr)charsEaName);

                        return (result == 0) ? false : true;
                }
                /// <summary>
                /// Add new pass-through (same as denial filter rule but rather pay request) callback filter rule. 
                /// Only callback related events will be processed.
                /// When the component is active, post callbacks for IRP_MJ_READ, IRP_MJ_WRITE are added
                /// if the post read/write handlers are assigned.
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="CallbackFlag">callback to be pass-throughed</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool AddPassThroughCallbackRule(string Mask, CbFltCallbackFlags CallbackFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        bool reply;
                        if (!mFilterActive)
                        {
                                reply = ((Module1.CbFltAcceptRuleToCache(mListHead, charsMask, null, 0, (uint)CallbackFlag, 2)) == 0) ? false : true;
                        }
                        else
                        {
                                // The same post read/write additions as for filter callback rules,
                                // applied only when sending to the active driver.
                                if (mOnPostReadFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;
                                if (mOnPostWriteFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                                reply = ((Module1.CbFltAcceptRuleEx(mFilterId, 2, charsMask, null, 0, (uint)CallbackFlag)) == 0) ? false : true;
                        }
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Add new pass-through (same as denial filter rule but rather pay request) callback filter rule. 
                /// Only callback related events will be processed.
                /// When the component is active, post callbacks for IRP_MJ_READ, IRP_MJ_WRITE are added
                /// if the post read/write handlers are assigned.
                /// </summary>
                /// <param name="Mask">File object name mask to be denied/allowed</param>
                /// <param name="EaName">Specify IO_STTACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="CallbackFlag">callback to be pass-throughed</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool AddPassThroughCallbackRuleEx(string Mask, string EaName, CbFltCallbackFlags CallbackFlag)
                {
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        IntPtr pagedEa = Marshal.StringToHGlobalUni(EaName);
                        sbyte* charsEaName = (sbyte*)(pagedEa.ToPointer());
                        int result = 0;
                        if (!mFilterActive)
                        {
                                // Here the EA name is kept in the cache entry. With a null EaName,
                                // the pointer is null in both branches.
                                result = Module1.CbFltAcceptRuleToCache(mListHead, charsMask, charsEaName, 0, (uint)CallbackFlag, 2);
                        }
                        else
                        {
                                if (mOnPostReadFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;
                                if (mOnPostWriteFileC != null)
                                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                                result = Module1.CbFltAcceptRuleEx(mFilterId, 2, charsMask, charsEaName, 0, (uint)CallbackFlag);
                        }

                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        Marshal.FreeHGlobal((IntPtr)charsEaName);

                        return (result == 0) ? false : true;
                }
                /// <summary>
                /// Deletes pass-through filter rule.
                /// </summary>
                /// <param name="Mask">File object name mask to be deleted</param>
                /// <param name="AccessFlag">access flag to be deleted</param>
                /// <param name="CallbackFlag">callback flag to be deleted</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public unsafe bool DeletePassThroughRule(string Mask, CbFltAccessFlags AccessFlag, CbFltCallbackFlags CallbackFlag)
                {
                        bool reply = true;
                        IntPtr pagedMask = Marshal.StringToHGlobalUni(Mask);
                        char* charsMask = (char*)(pagedMask.ToPointer());
                        // The same two-step removal as DeleteFilterRule, from the driver if active
                        // and always from the cache, using rule kind 2.
                        if (mFilterActive)
                        {
                                reply = (Module1.CbFltRemoveRuleByMask(mFilterId, 2, charsMask, (uint)AccessFlag, (uint)CallbackFlag) == 0) ? false : true;
                        }
                        Module1.CbFltRemoveRuleByMaskFromCache(mListHead, charsMask, (uint)AccessFlag, (uint)CallbackFlag, 2);
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return reply;
                }
                /// <summary>
                /// Obtains pass-through filter rule given its index
                /// </summary>
                /// <param name="Index">Rule index</param>
                /// <param name="Mask">File object name mask to be retrieved</param>
                /// <param name="AccessFlag">access mode</param>
                /// <param name="CallbackFlag">callback mode</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public bool GetPassThroughRule(int Index, out string Mask, out CbFltAccessFlags AccessFlag, out CbFltCallbackFlags CallbackFlag)
                {
                        // The EA name read back by the helper is discarded, because this overload
                        // has no parameter for it.
                        string ea = null;
                        return GetFilterRuleExInt(Index, 2, out Mask, out ea, out AccessFlag, out CallbackFlag);
                }
                /// <summary>
                /// Obtains pass-through filter rule given its index
                /// </summary>
                /// <param name="Index">Rule index</param>
                /// <param name="Mask">File object name mask to be retrieved</param>
                /// <param name="EaName">mask's SA's IO_STACK_LOCATION::Parameters.Create.EaBuffer</param>
                /// <param name="AccessFlags">access mode</param>
                /// <param name="CallbackFlags">callback mode</param>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public bool GetPassThroughRuleEx(int Index, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
                {
                        return GetFilterRuleExInt(Index, 2, out Mask, out EaName, out AccessFlags, out CallbackFlags);
                }
                /// <summary>
                /// Deletes all pass-through filter rules.
                /// </summary>
                /// <returns>operation completion status</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool DeleteAllPassThroughRules()
                {
                        bool reply = true;
                        // When inactive, only the cached pass-through rules are cleared and the
                        // result is true.
                        if (mFilterActive)
                                reply = (Module1.CbFltDeclineAllRules(mFilterId, 2) == 0) ? false : true;
                        Module1.CbFltDeclineAllRulesFromCache(mListHead, 2);
                        return reply;
                }
                /// <summary>
                /// Provides access to the originator token 
                /// </summary>
                /// <returns>a pointer to the originator token obtained through the user defined VCB</returns>
                unsafe public System.IntPtr GetOriginatorToken()
                {
                        // mVCB is IntPtr.Zero until the VCB property is set, in which case the
                        // native call receives a null VCB pointer.
                        return new System.IntPtr(Module1.CbFltGetOriginatorToken((CBFLT_VCB*)
                                (((IntPtr)mVCB).ToPointer())));
                }
                /// <summary>
                /// Extends the default timeout for a particular request that is handled by a user-mode server
                /// </summary>
                /// <param name="Timeout">a new timeout</param>
                /// <returns>true - if has been successful, otherwise - false</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        unsafe public bool ResetTimeout(UInt32 Timeout)
                {
                        // The timeout is reset only while active and applies to the request
                        // identified through the user-set VCB.
                        CheckActive();
                        return (Module1.CbFltResetTimeout((CBFLT_VCB*)
                                (((IntPtr)mVCB).ToPointer()), Timeout) == 0) ? false : true;
                }
                /// <summary>
                /// Creates a non-CB file handle. Read/write operations through this handle will not be
                /// intercepted by the callback filter.
                /// </summary>
                /// <param name="FileName">File mame to create</param>
                /// <param name="DesiredAccess">File access as specified in the original CreateFile</param>
                /// <param name="CreationDisposition">File disposition as specified in the original CreateFile</param>
                /// <param name="FlagsAndAttributes">Flags and atrributes as specified in the original CreateFile</param>
                /// <returns>new file handle, if the handle equals INVALID_HANDLE_VALUE it has failed to open</returns>
                unsafe public Microsoft.Win32.SafeHandles.SafeFileHandle CreateNonCbFile(string FileName, UInt32 DesiredAccess, UInt32 CreationDisposition, UInt32 FlagsAndAttributes)
                {
                        IntPtr pagedName = Marshal.StringToHGlobalUni(FileName);
                        char* charsName = (char*)(pagedName.ToPointer());
                        IntPtr pagedMask = Marshal.StringToHGlobalAnsi(mLicenseKey);
                        sbyte* charsMask = (sbyte*)(pagedMask.ToPointer());
                        // The SafeFileHandle owns the returned handle (ownsHandle true) and closes
                        // it when disposed. A failed open produces a handle with the invalid value
                        // rather than an exception, so callers must check IsInvalid. The 0 passed
                        // second is a fixed argument of the native call.
                        Microsoft.Win32.SafeHandles.SafeFileHandle hFile = new Microsoft.Win32.SafeHandles.SafeFileHandle(
                                new IntPtr(Module1.CbFltCreateNonCbFile(charsName, 0, DesiredAccess,
                                CreationDisposition, FlagsAndAttributes, charsMask)), true);
                        Marshal.FreeHGlobal((IntPtr)charsName);
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return hFile;
                }

                /// <summary>
                /// Opens a file handle through the filter driver.
                /// </summary>
                /// <param name="FileName">File mame to create</param>
                /// <returns>new file handle, if the handle equals INVALID_HANDLE_VALUE it has failed to open</returns>
                unsafe public Microsoft.Win32.SafeHandles.SafeFileHandle OpenFile(string FileName)
                {
                        IntPtr pagedName = Marshal.StringToHGlobalUni(FileName);
                        char* charsName = (char*)(pagedName.ToPointer());
                        IntPtr pagedMask = Marshal.StringToHGlobalAnsi(mLicenseKey);
                        sbyte* charsMask = (sbyte*)(pagedMask.ToPointer());
                        // The handle is owned by the SafeFileHandle and, like CreateNonCbFile,
                        // failure shows up as an invalid handle rather than an exception.
                        Microsoft.Win32.SafeHandles.SafeFileHandle hFile = new Microsoft.Win32.SafeHandles.SafeFileHandle(
                                new IntPtr(Module1.CbFltOpenFileHandle(charsName, charsMask)), true);
                        Marshal.FreeHGlobal((IntPtr)charsName);
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return (hFile);
                }
                
                /// <summary>
                /// Create Virtual File.
                /// </summary>
                /// <param name="FileName">file name relative volume root directory (dismisses drive letter and colon) </param>
                /// <param name="DesiredAccess">like in original CreateFile</param>
                /// <param name="ShareMode">like in original CreateFile</param>
                /// <param name="SecurityAttributes">like in original CreateFile</param>
                /// <param name="CreationDisposition">like in original CreateFile</param>
                /// <param name="FlagsAndAttributes">like in original CreateFile</param>
                /// <param name="TemplateFile">like in original CreateFile</param>
                /// <returns>returns handle to the virtual file</returns>
                unsafe public Microsoft.Win32.SafeHandles.SafeFileHandle CreateVirtualFile(string FileName, UInt32 DesiredAccess, UInt32 ShareMode, System.IntPtr SecurityAttributes, UInt32 CreationDisposition, UInt32 FlagsAndAttributes, System.IntPtr TemplateFile)
                {
                        // A virtual file needs an attached filter because it is created under
                        // mFilterId.
                        CheckActive();
                        IntPtr pagedName = Marshal.StringToHGlobalUni(FileName);
                        char* charsName = (char*)pagedName.ToPointer();
                        IntPtr pagedMask = Marshal.StringToHGlobalAnsi(mLicenseKey);
                        sbyte* charsMask = (sbyte*)pagedMask.ToPointer();
                        // IntPtr.Zero for SecurityAttributes or TemplateFile reaches the native
                        // call as a null pointer.
                        Microsoft.Win32.SafeHandles.SafeFileHandle file_HANDLE = new Microsoft.Win32.SafeHandles.SafeFileHandle((IntPtr)Module1.CbFltCreateVirtualFile(mFilterId, charsName,
                                DesiredAccess, ShareMode, (_SECURITY_ATTRIBUTES*)SecurityAttributes.ToPointer(), 
                                CreationDisposition, FlagsAndAttributes, TemplateFile.ToPointer(), charsMask), true);
                        Marshal.FreeHGlobal((IntPtr)charsName);
                        Marshal.FreeHGlobal((IntPtr)charsMask);
                        return (file_HANDLE);
                }
                /// <summary>
                /// Extend write buffer length by the given number of extra bytes.
                /// </summary>
                /// <param name="WriteBufferExtraBytes">buffer extra length</param>
                /// <returns>completion status</returns>
                /// <remarks>
                /// This may be called when the filter is active and not active 
                /// </remarks>
                [return: MarshalAs(UnmanagedType.U1)]
                        public bool AddBytesToWriteBuffer(UInt16 WriteBufferExtraBytes)
                {
                        // While active, the extra length goes to the driver at once, and only a
                        // status of exactly 1 is success. While inactive, the value is only stored
                        // in mWriteBufferExtraSize, and the call always returns true.
                        if (Active)
                        {
                                int status = Module1.CbFltExtendWriteBufferLength(mFilterId, WriteBufferExtraBytes);
                                if (1 == status)
                                        return true;
                                else
                                        return false;
                        }
                        else
                                mWriteBufferExtraSize = WriteBufferExtraBytes;

                        return true;
                }
                /// <summary>
                /// Flush the notification queue:
                /// Tells the filter to wait until all queued pre- and post-callbacks complete.
                /// </summary>
                /// <returns>true - if has been successful, otherwise - false</returns>
                [return: MarshalAs(UnmanagedType.U1)]
                        public bool FlushNotificationQueue()
                {
                        CheckActive();
                        // Any nonzero native result is success. CheckActive throws ECBFltError
                        // instead of returning false when the filter is detached.
                        return (Module1.CbFltWaitForNotificationQueueComplete(mFilterId) == 0
                                ) ? false : true;
                }
                /// <summary>
                /// Converts NTSTATUS code to Win32 error FormatMessage-aware code
                /// </summary>
                /// <param name="Status">any NTSTATUS return code</param>
                /// <returns>If the NtStatus is a Win32 error code, the function returns the corresponding Win32 error; 
                /// otherwise it returns the formatted NtStatus.</returns>
                public static System.UInt32 NtStatusToWin32Error(int Status)
                {
                        // The native int is reinterpreted as unsigned, so a negative value becomes
                        // a large UInt32, for example -1 becomes 0xFFFFFFFF.
                        return (System.UInt32)Module1.CbFltGetWin32ErrorFromNtStatus(Status);
                }
                /// <summary>
                /// Tells whether files are flushed on close
                /// </summary>
                public bool FlushFilesOnClose
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get
                        {
                                // Both accessors of this and the following driver-backed
                                // properties require an active filter and throw ECBFltError
                                // otherwise. Nothing is cached locally, so values set here are not
                                // kept across detach and reattach by this class.
                                CheckActive();
                                return (Module1.CbFltIsFlushFilesOnClose(mFilterId) == 0) ? false : true;
                        }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                CheckActive();
                                Module1.CbFltFlushFilesOnClose(mFilterId, value ? 1 : 0);
                        }
                }
                /// <summary>
                /// Tells whether file sections are forced to close on file open
                /// </summary>
                public bool FlushFilesOnOpen
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get
                        {
                                CheckActive();
                                // Only a native result of exactly 1 reads as true.
                                return (1 == Module1.CbFltIsForceSectionCloseOnFileOpen(mFilterId)) ? true : false;
                        }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                CheckActive();
                                Module1.CbFltForceSectionCloseOnFileOpen(mFilterId, value ? 1 : 0);
                        }
                }

                /// <summary>
                /// Tells whether file operations of the own process are filtered through the component.
                /// The filter must be active.
                /// </summary>
                public bool OwnProcessFiltered
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get
                        {
                                CheckActive();
                                // Only a native result of exactly 1 reads as true.
                                return (1 == Module1.CbFltIsOwnProcessFiltered(mFilterId)) ? true : false;
                        }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                CheckActive();
                                Module1.CbFltSetOwnProcessFiltered(mFilterId, value ? 1 : 0);
                        }
                }

                /// <summary>
                /// Tells whether files may be read and written in the pre-create callback.
                /// The filter must be active.
                /// </summary>
                public bool ReadWriteFileInPreCreatePath
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get
                        {
                                CheckActive();
                                return (Module1.CbFltIsReadWriteFileInPreCreateCallback(mFilterId) == 0) ? false : true;
                        }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                CheckActive();
                                Module1.CbFltReadWriteFileInPreCreateCallback(mFilterId, value ? 1 : 0);
                        }
                }

                /// <summary>
                /// Checks if the filter is active
                /// </summary>
                public bool Active
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return GetActive(); }
                }

                /// <summary>
                /// Checks if the filter is present
                /// </summary>
                public bool FilterPresent
                {
                        // This returns the same mFilterActive flag that CheckActive tests.
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return GetFilterPresent(); }
                }

                /// <summary>
                /// Serialize callbacks flag
                /// </summary>
                public bool SerializeCallbacks
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return mSerializeCallbacks; }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                // Serializing means one worker thread. True sets both counts to 1;
                                // false sets both back to 0. A later MinWorkerThreadCount or
                                // MaxWorkerThreadCount assignment overrides these, and setting
                                // this property afterwards overwrites them, so the order of the
                                // assignments matters.
                                CheckInactive();
                                if (value)
                                {
                                        mMaxWorkerThreadCount = 1;
                                        mMinWorkerThreadCount = 1;
                                }

                                else
                                {
                                        mMaxWorkerThreadCount = 0;
                                        mMinWorkerThreadCount = 0;
                                }

                                mSerializeCallbacks = value;
                        }
                }

                /// <summary>
                /// Volume Conrol Block VCB (user defined)
                /// </summary>
                public IntPtr VCB
                {
                        // This is write-only. GetOriginatorToken and ResetTimeout pass the value
                        // to the driver as the VCB pointer.
                        set { mVCB = value; }
                }

                /// <summary>
                /// Implements tag access
                /// </summary>
                public object Tag
                {
                        get { return mTag; }
                        set { mTag = value; }
                }

                /// <summary>
                /// Set minimal amount of threads
                /// </summary>
                public uint MinWorkerThreadCount
                {
                        set
                        {
                                // Thread counts may be changed only while inactive; otherwise
                                // ECBFltError is thrown.
                                CheckInactive();
                                mMinWorkerThreadCount = value;
                        }
                }

                /// <summary>
                /// Set maximal amount of threads
                /// </summary>
                public uint MaxWorkerThreadCount
                {
                        set
                        {
                                CheckInactive();
                                mMaxWorkerThreadCount = value;
                        }
                }

                /// <summary>
                /// Whether to resolve NT device names to drive letters
                /// </summary>
                public bool ResolveNtDeviceNameToDriveLetter
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return mResolveNtDeviceName; }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                // This may be changed only while inactive.
                                CheckInactive();
                                mResolveNtDeviceName = value;
                        }
                }

                /// <summary>
                /// Process CPT_READ/CTP_WRITE callbacks
                /// </summary>
                public bool ProcessCachedReadWriteCallbacks
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return mProcessCachedCallbacks; }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                // This may be changed only while inactive.
                                CheckInactive();
                                mProcessCachedCallbacks = value;
                        }
                }

                /// <summary>
                /// Process requests that was failed in pre callbacks
                /// </summary>
                public bool ProcessFailedRequests
                {
                        [return: MarshalAs(UnmanagedType.U1)]
                        get { return mProcessFailedRequests; }
                        [param: MarshalAs(UnmanagedType.U1)]
                        set
                        {
                                // Unlike the other option setters, this one works in both states.
                                // While active it is pushed to the driver at once; in either case
                                // it is stored locally.
                                if (Active)
                                        Module1.CbFltProcessFailedRequests(mFilterId, value ? 1 : 0);
                                mProcessFailedRequests = value;
                        }
                }

                /// <summary>
                /// File System Filter Attachment for a particular instance
                /// </summary>
                public CbFltFilterAttachEvent OnFilterAttach
                {
                        get { return mOnFilterAttach; }
                        set
                        {
                                // Handler slots may be assigned only while the filter is inactive;
                                // assigning while active throws ECBFltError. Reading them is
                                // allowed at any time.
                                CheckInactive();
                                mOnFilterAttach = value;
                        }
                }

                /// <summary>
                /// File System Filter Detachment for a particular instance
                /// </summary>
                public CbFltFilterDetachEvent OnFilterDetach
                {
                        get { return mOnFilterDetach; }
                        set
                        {
                                CheckInactive();
                                mOnFilterDetach = value;
                        }
                }

                /// <summary>
                /// File System Filter Attachment to Fs Volume: Mount requests and others
                /// </summary>
                public CbFltFilterAttachToFsVolumeEvent OnFilterAttachToFsVolume
                {
                        get { return mOnFilterAttachToFsVolume; }
                        set
                        {
                                CheckInactive();
                                mOnFilterAttachToFsVolume = value;
                        }
                }

                /// <summary>
                /// File System Filter Detachment from Fs Volume: Dismount requests and others
                /// </summary>
                public CbFltFilterDetachFromFsVolumeEvent OnFilterDetachFromFsVolume
                {
                        get { return mOnFilterDetachFromFsVolume; }
                        set
                        {
                                CheckInactive();
                                mOnFilterDetachFromFsVolume = value;
                        }
                }

                /// <summary>
                /// CB Event for IRP_MJ_CREATE in C language
                /// </summary>
                public CbFltCreateFileEventC OnCreateFileC
                {
                        get { return mOnCreateFileC; }
                        set
                        {
                                CheckInactive();
                                mOnCreateFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for IRP_MJ_CREATE, Post opeartion in C language
                /// </summary>
                public CbFltPostCreateFileEventC OnPostCreateFileC
                {
                        get { return mOnPostCreateFileC; }
                        set
                        {
                                CheckInactive();
                                mOnPostCreateFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for IRP_MJ_CREATE in Native C language
                /// </summary>
                public CbFltCreateFileEventN OnCreateFileN
                {
                        get
                        {
                                return mOnCreateFileN;
                        }
                        set
                        {
                                CheckInactive();
                                mOnCreateFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Set Allocation Size in C language
                /// </summary>
                public CbFltSetAllocationSizeEventC OnSetAllocationSizeC
                {
                        get { return mOnSetAllocationSizeC; }
                        set
                        {
                                CheckInactive();
                                mOnSetAllocationSizeC = value;
                        }
                }

                /// <summary>
                /// CB Event for Set Allocation Size File in Native C language
                /// </summary>
                public CbFltSetAllocationSizeEventN OnSetAllocationSizeN
                {
                        get { return mOnSetAllocationSizeN; }
                        set
                        {
                                CheckInactive();
                                mOnSetAllocationSizeN = value;
                        }
                }

                /// <summary>
                /// CB Event for Set End Of File in C language
                /// </summary>
                public CbFltSetEndOfFileEventC OnSetEndOfFileC
                {
                        get { return mOnSetEndOfFileC; }
                        set
                        {
                                CheckInactive();
                                mOnSetEndOfFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Set End Of File in Native C language
                /// </summary>
                public CbFltSetEndOfFileEventN OnSetEndOfFileN
                {
                        get { return mOnSetEndOfFileN; }
                        set
                        {
                                CheckInactive();
                                mOnSetEndOfFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Set File Attributes in C language
                /// </summary>
                public CbFltSetFileAttributesEventC OnSetFileAttributesC
                {
                        get { return mOnSetFileAttributesC; }
                        set
                        {
                                CheckInactive();
                                mOnSetFileAttributesC = value;
                        }
                }

                /// <summary>
                /// CB Event for Set File Atrributes in Native C language
                /// </summary>
                public CbFltSetFileAttributesEventN OnSetFileAttributesN
                {
                        get { return mOnSetFileAttributesN; }
                        set
                        {
                                CheckInactive();
                                mOnSetFileAttributesN = value;
                        }
                }

                /// <summary>
                /// CB Event for Post Get File Sizes operation in C language
                /// </summary>
                public CbFltPostGetFileSizesEventC OnPostGetFileSizesC
                {
                        get { return mOnPostGetFileSizesC; }
                        set
                        {
                                CheckInactive();
                                mOnPostGetFileSizesC = value;
                        }
                }

                /// <summary>
                /// CB Event for Get File Sizes in Native C language
                /// </summary>
                public CbFltGetFileSizesEventN OnGetFileSizesN
                {
                        get { return mOnGetFileSizesN; }
                        set
                        {
                                CheckInactive();
                                mOnGetFileSizesN = value;
                        }
                }

                /// <summary>
                /// CB Event for Can File Be Deleted in C language
                /// </summary>
                public CbFltCanFileBeDeletedEventC OnCanFileBeDeletedC
                {
                        get { return mOnCanFileBeDeletedC; }
                        set
                        {
                                CheckInactive();
                                mOnCanFileBeDeletedC = value;
                        }
                }

                /// <summary>
                /// CB Event for Can File Be Deleted, Post operation in C language
                /// </summary>
                public CbFltPostCanFileBeDeletedEventC OnPostCanFileBeDeletedC
                {
                        get { return mOnPostCanFileBeDeletedC; }
                        set
                        {
                                CheckInactive();
                                mOnPostCanFileBeDeletedC = value;
                        }
                }

                /// <summary>
                /// CB Event for Can File Be Deleted in Native C language
                /// </summary>
                public CbFltCanFileBeDeletedEventN OnCanFileBeDeletedN
                {
                        get { return mOnCanFileBeDeletedN; }
                        set
                        {
                                CheckInactive();
                                mOnCanFileBeDeletedN = value;
                        }
                }

                /// <summary>
                /// CB Event for Rename Or Move File in C language
                /// </summary>
                public CbFltRenameOrMoveFileEventC OnRenameOrMoveFileC
                {
                        get { return mOnRenameOrMoveFileC; }
                        set
                        {
                                CheckInactive();
                                mOnRenameOrMoveFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Rename Or Move File, Post operation in C language
                /// </summary>
                public CbFltPostRenameOrMoveFileEventC OnPostRenameOrMoveFileC
                {
                        get { return mOnPostRenameOrMoveFileC; }
                        set
                        {
                                CheckInactive();
                                mOnPostRenameOrMoveFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Rename Or Move File in Native C language
                /// </summary>
                public CbFltRenameOrMoveFileEventN OnRenameOrMoveFileN
                {
                        get { return mOnRenameOrMoveFileN; }
                        set
                        {
                                CheckInactive();
                                mOnRenameOrMoveFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Read File in C language
                /// </summary>
                public CbFltReadFileEventC OnReadFileC
                {
                        get { return mOnReadFileC; }
                        set
                        {
                                CheckInactive();
                                mOnReadFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Read File, Post operation in C language
                /// </summary>
                public CbFltPostReadFileEventC OnPostReadFileC
                {
                        get { return mOnPostReadFileC; }
                        set
                        {
                                CheckInactive();
                                mOnPostReadFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Read File in Native C language
                /// </summary>
                public CbFltReadFileEventN OnReadFileN
                {
                        get { return mOnReadFileN; }
                        set
                        {
                                CheckInactive();
                                mOnReadFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Write File in C language
                /// </summary>
                public CbFltWriteFileEventC OnWriteFileC
                {
                        get { return mOnWriteFileC; }
                        set
                        {
                                CheckInactive();
                                mOnWriteFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Write File, Post operation in C language
                /// </summary>
                public CbFltPostWriteFileEventC OnPostWriteFileC
                {
                        get { return mOnPostWriteFileC; }
                        set
                        {
                                CheckInactive();
                                mOnPostWriteFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Write File in Native C language
                /// </summary>
                public CbFltWriteFileEventN OnWriteFileN
                {
                        get { return mOnWriteFileN; }
                        set
                        {
                                CheckInactive();
                                mOnWriteFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Enumerate Directory in C language
                /// </summary>
                public CbFltEnumerateDirectoryEventC OnEnumerateDirectoryC
                {
                        get { return mOnEnumerateDirectoryC; }
                        set
                        {
                                CheckInactive();
                                mOnEnumerateDirectoryC = value;
                        }
                }

                /// <summary>
                /// CB Event for Enumerate Directory in Native C language
                /// </summary>
                public CbFltEnumerateDirectoryEventN OnEnumerateDirectoryN
                {
                        get { return mOnEnumerateDirectoryN; }
                        set
                        {
                                CheckInactive();
                                mOnEnumerateDirectoryN = value;
                        }
                }

                /// <summary>
                /// CB Event for Open File in C language
                /// </summary>
                public CbFltOpenFileEventC OnOpenFileC
                {
                        get { return mOnOpenFileC; }
                        set
                        {
                                CheckInactive();
                                mOnOpenFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Open File in Native C language
                /// </summary>
                public CbFltOpenFileEventN OnOpenFileN
                {
                        get { return mOnOpenFileN; }
                        set
                        {
                                CheckInactive();
                                mOnOpenFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Open File Post operation in C language
                /// </summary>
                public CbFltPostOpenFileEventC OnPostOpenFileC
                {
                        get { return mOnPostOpenFileC; }
                        set
                        {
                                CheckInactive();
                                mOnPostOpenFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for File Close operation in C language
                /// </summary>
                public CbFltCloseFileEventC OnCloseFileC
                {
                        get { return mOnCloseFileC; }
                        set
                        {
                                CheckInactive();
                                mOnCloseFileC = value;
                        }
                }

                /// <summary>
                /// CB Event for Close File in Native C language
                /// </summary>
                public CbFltCloseFileEventN OnCloseFileN
                {
                        get { return mOnCloseFileN; }
                        set
                        {
                                CheckInactive();
                                mOnCloseFileN = value;
                        }
                }

                /// <summary>
                /// CB Event for Set File Security operation in C language
                /// </summary>
                public CbFltSetFileSecurityEventC OnSetFileSecurityC
                {
                        get { return mOnSetFileSecurityC; }
                        set
                        {
                                CheckInactive();
                                mOnSetFileSecurityC = value;
                        }
                }

                /// <summary>
                /// CB Event for Set File Security in Native C language
                /// </summary>
                public CbFltSetFileSecurityEventN OnSetFileSecurityN
                {
                        get { return mOnSetFileSecurityN; }
                        set
                        {
                                CheckInactive();
                                mOnSetFileSecurityN = value;
                        }
                }

                /// <summary>
                /// CB Event for Close Enumeration Query
                /// </summary>
                public CbFltCloseEnumerationEvent OnCloseEnumeration
                {
                        get { return mOnCloseEnumeration; }
                        set
                        {
                                CheckInactive();
                                mOnCloseEnumeration = value;
                        }
                }
                /// <summary>
                /// CB Event for file name reparsing.
                /// </summary>
                public CbFltReparseFileNameEvent OnReparseFileName
                {
                        get { return mOnReparseFileName; }
                        set
                        {
                                CheckInactive();
                                mOnReparseFileName = value;
                        }
                }
                /// <summary>
                /// CB Event for tagged reparsing.
                /// </summary>
                public CbFltReparseWithTagEvent OnReparseWithTag
                {
                        get { return mOnReparseWithTag; }
                        set
                        {
                                CheckInactive();
                                mOnReparseWithTag = value;
                        }
                }
                /// <summary>
                /// CB Event for FSCTLs, IOCTLs, INTERNAL IOCTLs - any custom type of request
                /// </summary>
                public CbFltUserFsRequestEventN OnUserFsRequest
                {
                        get { return mOnUserFsRequest; }
                        set
                        {
                                CheckInactive();
                                mOnUserFsRequest = value;
                        }
                }
                /// <summary>
                /// Callback that requests the service to delete the virtual file
                /// </summary>
                public CbFltDeleteVirtualFileEvent OnDeleteVirtualFile
                {
                        get { return mOnDeleteVirtualFile; }
                        set
                        {
                                CheckInactive();
                                mOnDeleteVirtualFile = value;
                        }
                }

                /// <summary>
                /// Dispose routine called either when the control is finalized or by IDisposable.Dispose method
                /// </summary>
                [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
                protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool Disposing)
                {
                        // Dispose(true) runs the full Cleanup, which also deletes the native list
                        // head. Base disposal runs in finally, so it happens even if the cleanup
                        // throws.
                        if (Disposing)
                        {
                                try
                                {
                                        Cleanup();
                                }
                                finally
                                {
                                        base.Dispose(true);
                                }
                        }
                        else
                        {
                                try
                                {
                                        // The finalizer path also runs the full Cleanup, so the
                                        // native list head is deleted, then calls the base with
                                        // false.
                                        Cleanup();
                                }
                                finally
                                {
                                        base.Dispose(false);
                                }
                        }
                }
        }
}
