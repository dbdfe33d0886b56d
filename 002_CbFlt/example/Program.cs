using System;
using CbFlt;

namespace CbFltExample
{
    internal static class Program
    {
        private static void Main()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                // C:\Data\* gets the pre-create handler and the create notification.
                filter.AddFilterCallbackRule(@"C:\Data\*", CbFltCallbackFlags.CreateCallback | CbFltCallbackFlags.CreateNotify);
                // The narrower Reports mask also carries an access rule, which the driver enforces
                // without a handler.
                filter.AddFilterAccessRule(@"C:\Data\Reports\*", CbFltAccessFlags.ReadOnly);
                filter.OnCreateFileC = delegate (CallbackFilter Sender, string FileName, ref uint DesiredAccess, ref uint FileAttributes,
                        ref ushort ShareMode, ref uint CreateOptions, ref ushort CreateDisposition, ref bool VirtualFile, ref bool ProcessRequest)
                {
                    // Clearing ProcessRequest refuses the create. The notify handler then sees the
                    // failure status instead of success.
                    ProcessRequest = !FileName.EndsWith(".locked", StringComparison.OrdinalIgnoreCase);
                    Console.WriteLine("  OnCreateFileC: {0}, {1}", FileName, ProcessRequest ? "allowed" : "refused");
                };
                filter.OnCreateFileN = (Sender, FileName, DesiredAccess, FileAttributes, ShareMode, CreateOptions, CreateDisposition, Status) =>
                        Console.WriteLine("  OnCreateFileN: {0}, status 0x{1:X8}", FileName, Status);

                // The driver waits up to 30000 for a handler to answer a request.
                filter.AttachFilter(30000);
                Console.WriteLine("Attached: {0}", filter.Active);

                string mask, eaName;
                CbFltAccessFlags accessFlags;
                CbFltCallbackFlags callbackFlags;
                // GetFilterRuleEx returns false past the last filter rule, which ends the loop.
                // Pass-through rules are not listed here.
                for (int index = 0; filter.GetFilterRuleEx(index, out mask, out eaName, out accessFlags, out callbackFlags); index++)
                    Console.WriteLine("Rule {0}: {1} access {2} callbacks 0x{3:X}", index, mask, accessFlags, callbackFlags);

                Send(CbFltCallbackFlags.CreateCallback, @"C:\Data\notes.txt");
                Send(CbFltCallbackFlags.CreateCallback, @"C:\Data\secret.locked");
                Send(CbFltCallbackFlags.WriteCallback, @"C:\Data\Reports\2026.xlsx");
                // D:\Other matches no rule, so no handler runs for this request.
                Send(CbFltCallbackFlags.CreateCallback, @"D:\Other\readme.txt");

                filter.DetachFilter();
                Console.WriteLine("Attached: {0}", filter.Active);
            }
        }

        private static void Send(CbFltCallbackFlags Operation, string FileName)
        {
            Console.WriteLine("{0} {1}", Operation, FileName);
            int status = CbFltDriver.SendRequest(Operation, FileName);
            // Statuses without a mapping come back unchanged, so the printed error may equal the
            // status itself.
            Console.WriteLine("  status 0x{0:X8} (Win32 error {1})", status, CallbackFilter.NtStatusToWin32Error(status));
        }
    }
}
