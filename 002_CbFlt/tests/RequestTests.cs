using System;
using System.Collections.Generic;
using System.IO;
using CbFlt;
using Xunit;

namespace CbFlt.Tests
{
    public class RequestTests
    {
        [Fact]
        public void ARequestReachesThePrePostAndNotifyHandlersAndThePreHandlerMayRefuseIt()
        {
            List<string> calls = new List<string>();
            using (CallbackFilter filter = new CallbackFilter())
            {
                filter.AddFilterCallbackRule(@"C:\Req\*", CbFltCallbackFlags.CreateCallback | CbFltCallbackFlags.CreateNotify);
                filter.OnCreateFileC = delegate (CallbackFilter Sender, string FileName, ref uint DesiredAccess, ref uint FileAttributes,
                        ref ushort ShareMode, ref uint CreateOptions, ref ushort CreateDisposition, ref bool VirtualFile, ref bool ProcessRequest)
                {
                    calls.Add("C " + FileName);
                    // A refused request fails with access denied. Its post handler is skipped, but
                    // the notify handler still runs.
                    ProcessRequest = !FileName.EndsWith(".locked");
                };
                filter.OnPostCreateFileC = delegate (CallbackFilter Sender, string FileName, uint DesiredAccess, uint FileAttributes,
                        ushort ShareMode, uint CreateOptions, ushort CreateDisposition, int Status, ref IntPtr UserContext)
                {
                    calls.Add("post " + FileName);
                };
                filter.OnCreateFileN = (Sender, FileName, DesiredAccess, FileAttributes, ShareMode, CreateOptions, CreateDisposition, Status) =>
                        calls.Add("N " + FileName + " " + Status.ToString("X8"));
                filter.AttachFilter(1000);

                Assert.Equal(CbFltDriver.STATUS_SUCCESS, CbFltDriver.SendRequest(CbFltCallbackFlags.CreateCallback, @"C:\Req\a.txt"));
                // Masks match regardless of case, so this lower-case path still falls under
                // C:\Req\*.
                Assert.Equal(CbFltDriver.STATUS_ACCESS_DENIED, CbFltDriver.SendRequest(CbFltCallbackFlags.CreateCallback, @"c:\req\b.locked"));
                // Outside every rule no handler runs, so this .locked name is allowed.
                Assert.Equal(CbFltDriver.STATUS_SUCCESS, CbFltDriver.SendRequest(CbFltCallbackFlags.CreateCallback, @"C:\Other\c.locked"));
                // Calls run in the order pre, post, notify. The refused request has no post entry,
                // and its notify entry carries C0000022.
                Assert.Equal(new[] { @"C C:\Req\a.txt", @"post C:\Req\a.txt", @"N C:\Req\a.txt 00000000", @"C c:\req\b.locked", @"N c:\req\b.locked C0000022" }, calls);
            }
        }

        [Fact]
        public void APassThroughRuleExemptsTheNamesItMatches()
        {
            List<string> told = new List<string>();
            using (CallbackFilter filter = new CallbackFilter())
            {
                filter.AddFilterCallbackRule(@"C:\Pass\*", CbFltCallbackFlags.DeleteNotify);
                filter.AddFilterAccessRule(@"C:\Pass\*", CbFltAccessFlags.DeleteProtect);
                // The pass-through rule exempts Tmp from both the delete protection and the delete
                // notification.
                filter.AddPassThroughCallbackRule(@"C:\Pass\Tmp\*", CbFltCallbackFlags.DeleteNotify);
                filter.OnCanFileBeDeletedN = (Sender, FileName, Status) => told.Add(FileName);
                filter.AttachFilter(1000);

                Assert.Equal(CbFltDriver.STATUS_SUCCESS, CbFltDriver.SendRequest(CbFltCallbackFlags.DeleteCallback, @"C:\Pass\Tmp\a.tmp"));
                // Outside Tmp, the protection refuses the delete, and only this name reaches the
                // notify handler.
                Assert.Equal(CbFltDriver.STATUS_ACCESS_DENIED, CbFltDriver.SendRequest(CbFltCallbackFlags.DeleteCallback, @"C:\Pass\b.txt"));
                Assert.Equal(new[] { @"C:\Pass\b.txt" }, told);
            }
        }

        [Fact]
        public void AccessRulesRefuseTheRequestsTheyForbidWithoutAnyHandler()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                // No handler is set, so the access flags alone decide each request.
                filter.AddFilterAccessRule(@"C:\Ro\*", CbFltAccessFlags.ReadOnly);
                filter.AddFilterAccessRule(@"C:\Wo\*", CbFltAccessFlags.WriteOnly);
                filter.AddFilterAccessRule(@"C:\Dp\*", CbFltAccessFlags.DeleteProtect);
                filter.AttachFilter(1000);

                Func<CbFltCallbackFlags, string, int> send = (Operation, FileName) => CbFltDriver.SendRequest(Operation, FileName);
                // ReadOnly refuses SetBasicInfo but allows reads. WriteOnly refuses reads but
                // allows writes. DeleteProtect refuses renames but allows writes.
                Assert.Equal(CbFltDriver.STATUS_ACCESS_DENIED, send(CbFltCallbackFlags.SetBasicInfoCallback, @"C:\Ro\a.txt"));
                Assert.Equal(CbFltDriver.STATUS_SUCCESS, send(CbFltCallbackFlags.ReadCallback, @"C:\Ro\a.txt"));
                Assert.Equal(CbFltDriver.STATUS_ACCESS_DENIED, send(CbFltCallbackFlags.ReadCallback, @"C:\Wo\a.txt"));
                Assert.Equal(CbFltDriver.STATUS_SUCCESS, send(CbFltCallbackFlags.WriteCallback, @"C:\Wo\a.txt"));
                Assert.Equal(CbFltDriver.STATUS_ACCESS_DENIED, send(CbFltCallbackFlags.RenameCallback, @"C:\Dp\a.txt"));
                Assert.Equal(CbFltDriver.STATUS_SUCCESS, send(CbFltCallbackFlags.WriteCallback, @"C:\Dp\a.txt"));
            }
        }

        [Fact]
        public void TheUserContextThatAPreHandlerSetsReachesItsPostHandler()
        {
            IntPtr seen = IntPtr.Zero;
            using (CallbackFilter filter = new CallbackFilter())
            {
                // The rule lists only ReadCallback. The post handler still runs because attach
                // adds PostReadCallback when OnPostReadFileC is set.
                filter.AddFilterCallbackRule(@"C:\Ctx\*", CbFltCallbackFlags.ReadCallback);
                filter.OnReadFileC = delegate (CallbackFilter Sender, string FileName, ref long Position, byte[] Buffer, ref int BytesToRead,
                        bool Cached, ref IntPtr UserContext, ref bool ProcessRequest)
                {
                    // The value set here must come back unchanged in the post handler.
                    UserContext = new IntPtr(42);
                };
                filter.OnPostReadFileC = delegate (CallbackFilter Sender, string FileName, long Position, byte[] Buffer, int BytesToRead,
                        bool Cached, int Status, ref IntPtr UserContext)
                {
                    seen = UserContext;
                };
                filter.AttachFilter(1000);

                Assert.Equal(CbFltDriver.STATUS_SUCCESS, CbFltDriver.SendRequest(CbFltCallbackFlags.ReadCallback, @"C:\Ctx\a.txt"));
                Assert.Equal(new IntPtr(42), seen);
            }
        }

        [Fact]
        public void EnumerationReportsTheRealEntriesUntilTheHandlerClearsFileFound()
        {
            // A unique temporary directory keeps runs apart, and the finally block deletes it.
            string directory = Path.Combine(Path.GetTempPath(), "CbFltEnum" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            foreach (string name in new[] { "a.txt", "b.txt", "c.txt", "d.txt" })
                File.WriteAllText(Path.Combine(directory, name), name);
            List<string> told = new List<string>();
            IntPtr closedContext = IntPtr.Zero;
            try
            {
                using (CallbackFilter filter = new CallbackFilter())
                {
                    filter.AddFilterCallbackRule(directory, CbFltCallbackFlags.EnumerateDirectoryCallback | CbFltCallbackFlags.EnumerateDirectoryNotify);
                    filter.OnEnumerateDirectoryC = delegate (CallbackFilter Sender, string DirectoryName, string FileName, ref DateTime CreationTime,
                            ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref long EndOfFile, ref long AllocationSize, ref long FileId,
                            ref uint FileAttributes, int Status, ref IntPtr UserContext, ref IntPtr EnumerationContext, ref bool FileFound)
                    {
                        // EnumerationContext is used as a counter kept across the entries of one
                        // listing: 1, 2, 3.
                        EnumerationContext += 1;
                        // FileFound is true on the first two calls only. The third call ends the
                        // listing.
                        FileFound = EnumerationContext.ToInt64() < 3;
                    };
                    filter.OnEnumerateDirectoryN = (Sender, DirectoryName, FileName, CreationTime, LastAccessTime, LastWriteTime,
                            EndOfFile, AllocationSize, FileId, FileAttributes, Status) => told.Add(FileName + " " + EndOfFile);
                    filter.OnCloseEnumeration = (Sender, DirectoryName, EnumerationContext) => closedContext = EnumerationContext;
                    filter.AttachFilter(1000);

                    Assert.Equal(CbFltDriver.STATUS_SUCCESS, CbFltDriver.SendRequest(CbFltCallbackFlags.EnumerateDirectoryCallback, directory));
                }
            }
            finally
            {
                Directory.Delete(directory, true);
            }
            // Only the two entries found before the stop reach the notify handler.
            Assert.Equal(2, told.Count);
            // The entries are real files, so their names and sizes come from disk. Their order is
            // not checked.
            Assert.All(told, entry => Assert.Matches(@"^[a-d]\.txt 5$", entry));
            // The close handler receives the counter's last value.
            Assert.Equal(new IntPtr(3), closedContext);
        }

        [Fact]
        public void AReparsedNameIsTakenOnlyWhenUseNewFileNameIsSet()
        {
            List<string> opened = new List<string>();
            using (CallbackFilter filter = new CallbackFilter())
            {
                filter.AddFilterCallbackRule(@"C:\Old\*", CbFltCallbackFlags.ReparseFileNameCallback | CbFltCallbackFlags.OpenCallback);
                filter.AddFilterCallbackRule(@"C:\New\*", CbFltCallbackFlags.OpenCallback);
                filter.OnReparseFileName = delegate (CallbackFilter Sender, string FileName, string ReparsedFileName, ref string NewFileName,
                        ref uint NewFileNameLength, ref bool UseNewFileName)
                {
                    // NewFileNameLength is the new name's length in characters.
                    NewFileName = FileName.Replace(@"C:\Old\", @"C:\New\");
                    NewFileNameLength = (uint)NewFileName.Length;
                    // A new name is computed for both files, but only .move names take it.
                    UseNewFileName = FileName.EndsWith(".move");
                };
                filter.OnOpenFileC = delegate (CallbackFilter Sender, string FileName, ref uint DesiredAccess, ref uint FileAttributes,
                        ref ushort ShareMode, ref uint CreateOptions, ref ushort CreateDisposition, ref bool VirtualFile, ref bool RequestAccepted)
                {
                    opened.Add(FileName);
                };
                filter.AttachFilter(1000);

                CbFltDriver.SendRequest(CbFltCallbackFlags.ReparseFileNameCallback, @"C:\Old\a.move");
                CbFltDriver.SendRequest(CbFltCallbackFlags.ReparseFileNameCallback, @"C:\Old\b.stay");
                // Both masks carry OpenCallback, so the open handler sees the redirected name for
                // a.move and the original name for b.stay.
                Assert.Equal(new[] { @"C:\New\a.move", @"C:\Old\b.stay" }, opened);
            }
        }
    }
}
