// Stand-in for the filter driver's side of file requests: the kernel device sees an application's
// requests, and this class lets a program play one. It delivers the request to every attached
// filter whose rules match the name, through the handlers of the component that attached it.
using System;
using System.Collections.Generic;
using System.IO;

namespace CbFlt
{
    public static class CbFltDriver
    {
        public const int STATUS_SUCCESS = 0;
        public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);

        private const CbFltCallbackFlags ChangingRequests = CbFltCallbackFlags.WriteCallback | CbFltCallbackFlags.SetSizesCallback
                | CbFltCallbackFlags.SetBasicInfoCallback | CbFltCallbackFlags.SetSecurityCallback
                | CbFltCallbackFlags.RenameCallback | CbFltCallbackFlags.DeleteCallback;

        /// <summary>
        /// Plays an application's file request.
        /// </summary>
        /// <param name="Operation">the request, named by its …Callback flag, or UserFsRequestNotify</param>
        /// <param name="FileName">the file or directory the request is for</param>
        /// <param name="NewFileName">the new name of a rename</param>
        /// <returns>the request's NTSTATUS</returns>
        public static int SendRequest(CbFltCallbackFlags Operation, string FileName, string NewFileName = null)
        {
            // A taken reparse makes the application's open start again under the new name.
            if (Operation == CbFltCallbackFlags.ReparseFileNameCallback)
                return SendRequest(CbFltCallbackFlags.OpenCallback, ReparseFileName(FileName));

            int status = STATUS_SUCCESS;
            foreach (Module1.AttachedFilter filter in new List<Module1.AttachedFilter>(Module1.AttachedFilters.Values))
            {
                uint accessFlags, callbackFlags;
                if (!filter.Matches(FileName, out accessFlags, out callbackFlags))
                    continue;
                status = Deliver(filter.Component, Operation, FileName, NewFileName, (CbFltAccessFlags)accessFlags, (CbFltCallbackFlags)callbackFlags);
                if (status != STATUS_SUCCESS)
                    break;
            }
            return status;
        }

        private static string ReparseFileName(string FileName)
        {
            foreach (Module1.AttachedFilter filter in new List<Module1.AttachedFilter>(Module1.AttachedFilters.Values))
            {
                uint accessFlags, callbackFlags;
                CallbackFilter component = filter.Component;
                if (!filter.Matches(FileName, out accessFlags, out callbackFlags)
                        || (callbackFlags & (uint)CbFltCallbackFlags.ReparseFileNameCallback) == 0 || component.OnReparseFileName == null)
                    continue;
                string newFileName = null;
                uint newFileNameLength = 0;
                bool useNewFileName = false;
                component.OnReparseFileName(component, FileName, FileName, ref newFileName, ref newFileNameLength, ref useNewFileName);
                if (useNewFileName)
                    FileName = newFileName;
            }
            return FileName;
        }

        private static bool AccessDenied(CbFltAccessFlags AccessFlags, CbFltCallbackFlags Operation)
        {
            return ((AccessFlags & CbFltAccessFlags.ReadOnly) != 0 && (ChangingRequests & Operation) != 0)
                    || ((AccessFlags & CbFltAccessFlags.WriteOnly) != 0 && Operation == CbFltCallbackFlags.ReadCallback)
                    || ((AccessFlags & CbFltAccessFlags.DeleteProtect) != 0
                            && (Operation == CbFltCallbackFlags.DeleteCallback || Operation == CbFltCallbackFlags.RenameCallback));
        }

        /// <summary>
        /// One filter's part of a request: its access rules, then the pre handler, the post handler
        /// when the request went on, and the notify handler with the final status.
        /// </summary>
        private static int Deliver(CallbackFilter f, CbFltCallbackFlags Operation, string FileName, string NewFileName,
                CbFltAccessFlags AccessFlags, CbFltCallbackFlags CallbackFlags)
        {
            bool pre = (CallbackFlags & Operation) != 0;
            CbFltCallbackFlags notifyFlag = Operation == CbFltCallbackFlags.GetSizesCallback
                    ? CbFltCallbackFlags.GetSizesNotify : (CbFltCallbackFlags)((uint)Operation >> 16);
            bool notify = (CallbackFlags & notifyFlag) != 0;
            if (Operation == CbFltCallbackFlags.EnumerateDirectoryCallback)
            {
                EnumerateDirectory(f, FileName, pre, notify);
                return STATUS_SUCCESS;
            }

            int status = AccessDenied(AccessFlags, Operation) ? STATUS_ACCESS_DENIED : STATUS_SUCCESS;
            uint desiredAccess = 0, fileAttributes = 0, createOptions = 0;
            ushort shareMode = 0, createDisposition = 0;
            bool virtualFile = false, replaceIfExists = false, deleteFile = true, processRequest = true;
            long position = 0, endOfFile = 0, allocationSize = 0;
            int bytes = 0, attributes = 0;
            byte[] buffer = new byte[0];
            DateTime creationTime = GlobalObjects.NullDateTime, lastAccessTime = GlobalObjects.NullDateTime, lastWriteTime = GlobalObjects.NullDateTime;
            IntPtr userContext = IntPtr.Zero;

            if (pre && status == STATUS_SUCCESS)
            {
                switch (Operation)
                {
                    case CbFltCallbackFlags.CreateCallback:
                        f.OnCreateFileC?.Invoke(f, FileName, ref desiredAccess, ref fileAttributes, ref shareMode, ref createOptions, ref createDisposition, ref virtualFile, ref processRequest);
                        break;
                    case CbFltCallbackFlags.OpenCallback:
                        f.OnOpenFileC?.Invoke(f, FileName, ref desiredAccess, ref fileAttributes, ref shareMode, ref createOptions, ref createDisposition, ref virtualFile, ref processRequest);
                        break;
                    case CbFltCallbackFlags.ReadCallback:
                        f.OnReadFileC?.Invoke(f, FileName, ref position, buffer, ref bytes, false, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.WriteCallback:
                        f.OnWriteFileC?.Invoke(f, FileName, ref position, buffer, ref bytes, false, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.RenameCallback:
                        f.OnRenameOrMoveFileC?.Invoke(f, FileName, NewFileName, ref replaceIfExists, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.DeleteCallback:
                        f.OnCanFileBeDeletedC?.Invoke(f, FileName, ref deleteFile, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.SetSizesCallback:
                        f.OnSetEndOfFileC?.Invoke(f, FileName, ref endOfFile, ref userContext, ref processRequest);
                        if (processRequest)
                            f.OnSetAllocationSizeC?.Invoke(f, FileName, ref allocationSize, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.SetBasicInfoCallback:
                        f.OnSetFileAttributesC?.Invoke(f, FileName, ref creationTime, ref lastAccessTime, ref lastWriteTime, ref attributes, ref userContext, ref processRequest);
                        break;
                    case CbFltCallbackFlags.SetSecurityCallback:
                        f.OnSetFileSecurityC?.Invoke(f, FileName, 0, IntPtr.Zero, 0, ref processRequest);
                        break;
                    case CbFltCallbackFlags.CloseCallback:
                        f.OnCloseFileC?.Invoke(f, FileName, ref userContext);
                        break;
                    case CbFltCallbackFlags.ReparseTagCallback:
                        f.OnReparseWithTag?.Invoke(f, FileName, 0, IntPtr.Zero, 0);
                        break;
                    case CbFltCallbackFlags.UserFsRequestNotify:
                        f.OnUserFsRequest?.Invoke(f, FileName, 0, IntPtr.Zero, 0);
                        break;
                }
                if (!processRequest || !deleteFile)
                    status = STATUS_ACCESS_DENIED;
            }

            if (pre && status == STATUS_SUCCESS)
            {
                switch (Operation)
                {
                    case CbFltCallbackFlags.CreateCallback:
                        f.OnPostCreateFileC?.Invoke(f, FileName, desiredAccess, fileAttributes, shareMode, createOptions, createDisposition, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.OpenCallback:
                        f.OnPostOpenFileC?.Invoke(f, FileName, desiredAccess, fileAttributes, shareMode, createOptions, createDisposition, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.ReadCallback:
                        if ((CallbackFlags & CbFltCallbackFlags.PostReadCallback) != 0)
                            f.OnPostReadFileC?.Invoke(f, FileName, position, buffer, bytes, false, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.WriteCallback:
                        if ((CallbackFlags & CbFltCallbackFlags.PostWriteCallback) != 0)
                            f.OnPostWriteFileC?.Invoke(f, FileName, position, buffer, bytes, false, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.RenameCallback:
                        f.OnPostRenameOrMoveFileC?.Invoke(f, FileName, NewFileName, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.DeleteCallback:
                        f.OnPostCanFileBeDeletedC?.Invoke(f, FileName, status, ref userContext);
                        break;
                    case CbFltCallbackFlags.GetSizesCallback:
                        f.OnPostGetFileSizesC?.Invoke(f, FileName, ref endOfFile, ref allocationSize, status, ref userContext);
                        break;
                }
            }

            if (notify)
            {
                switch (Operation)
                {
                    case CbFltCallbackFlags.CreateCallback:
                        f.OnCreateFileN?.Invoke(f, FileName, desiredAccess, fileAttributes, shareMode, createOptions, createDisposition, status);
                        break;
                    case CbFltCallbackFlags.OpenCallback:
                        f.OnOpenFileN?.Invoke(f, FileName, desiredAccess, fileAttributes, shareMode, createOptions, createDisposition, status);
                        break;
                    case CbFltCallbackFlags.ReadCallback:
                        f.OnReadFileN?.Invoke(f, FileName, position, bytes, status);
                        break;
                    case CbFltCallbackFlags.WriteCallback:
                        f.OnWriteFileN?.Invoke(f, FileName, position, bytes, status);
                        break;
                    case CbFltCallbackFlags.RenameCallback:
                        f.OnRenameOrMoveFileN?.Invoke(f, FileName, NewFileName, status);
                        break;
                    case CbFltCallbackFlags.DeleteCallback:
                        f.OnCanFileBeDeletedN?.Invoke(f, FileName, status);
                        break;
                    case CbFltCallbackFlags.SetSizesCallback:
                        f.OnSetEndOfFileN?.Invoke(f, FileName, endOfFile, status);
                        f.OnSetAllocationSizeN?.Invoke(f, FileName, allocationSize, status);
                        break;
                    case CbFltCallbackFlags.SetBasicInfoCallback:
                        f.OnSetFileAttributesN?.Invoke(f, FileName, ref creationTime, ref lastAccessTime, ref lastWriteTime, attributes, status);
                        break;
                    case CbFltCallbackFlags.SetSecurityCallback:
                        f.OnSetFileSecurityN?.Invoke(f, FileName, 0, IntPtr.Zero, 0, status);
                        break;
                    case CbFltCallbackFlags.CloseCallback:
                        f.OnCloseFileN?.Invoke(f, FileName);
                        break;
                    case CbFltCallbackFlags.GetSizesCallback:
                        f.OnGetFileSizesN?.Invoke(f, FileName, endOfFile, allocationSize, status);
                        break;
                }
            }
            return status;
        }

        /// <summary>
        /// Reports the entries of the real directory one by one, until the handler clears FileFound.
        /// </summary>
        private static void EnumerateDirectory(CallbackFilter f, string DirectoryName, bool pre, bool notify)
        {
            IntPtr userContext = IntPtr.Zero, enumerationContext = IntPtr.Zero;
            foreach (string entry in Directory.GetFileSystemEntries(DirectoryName))
            {
                FileInfo info = new FileInfo(entry);
                bool isFile = (info.Attributes & FileAttributes.Directory) == 0;
                DateTime creationTime = info.CreationTime, lastAccessTime = info.LastAccessTime, lastWriteTime = info.LastWriteTime;
                long endOfFile = isFile ? info.Length : 0, allocationSize = 0, fileId = 0;
                uint fileAttributes = (uint)info.Attributes;
                bool fileFound = true;
                if (pre)
                    f.OnEnumerateDirectoryC?.Invoke(f, DirectoryName, info.Name, ref creationTime, ref lastAccessTime, ref lastWriteTime,
                            ref endOfFile, ref allocationSize, ref fileId, ref fileAttributes, STATUS_SUCCESS, ref userContext, ref enumerationContext, ref fileFound);
                if (!fileFound)
                    break;
                if (notify)
                    f.OnEnumerateDirectoryN?.Invoke(f, DirectoryName, info.Name, creationTime, lastAccessTime, lastWriteTime,
                            endOfFile, allocationSize, fileId, fileAttributes, STATUS_SUCCESS);
            }
            if (pre)
                f.OnCloseEnumeration?.Invoke(f, DirectoryName, enumerationContext);
        }
    }
}
