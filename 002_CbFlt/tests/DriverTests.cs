using System;
using CbFlt;
using Xunit;

namespace CbFlt.Tests
{
    public class DriverTests
    {
        [Fact]
        public void DefaultRulesAreKeptPerProductUntilDisabled()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                Assert.Equal(0, filter.GetFilterDefaultCount("DefaultRulesProduct"));
                Assert.True(filter.AddFilterDefaultRule(@"C:\Default\*", CbFltAccessFlags.ReadOnly, "DefaultRulesProduct"));
                Assert.True(filter.AddFilterDefaultRule(@"C:\Default\Log\*", CbFltAccessFlags.DeleteProtect, "DefaultRulesProduct"));
                // Two rules for one product still give a count of 1, and another product stays at
                // 0.
                Assert.Equal(1, filter.GetFilterDefaultCount("DefaultRulesProduct"));
                Assert.Equal(0, filter.GetFilterDefaultCount("OtherProduct"));

                // Deleting with a flag the rule does not hold fails. Deleting the same rule twice
                // fails the second time.
                Assert.False(filter.DeleteFilterDefaultRule(@"C:\Default\*", CbFltAccessFlags.WriteOnly, "DefaultRulesProduct"));
                Assert.True(filter.DeleteFilterDefaultRule(@"C:\Default\*", CbFltAccessFlags.ReadOnly, "DefaultRulesProduct"));
                Assert.False(filter.DeleteFilterDefaultRule(@"C:\Default\*", CbFltAccessFlags.ReadOnly, "DefaultRulesProduct"));
                // The log rule is still there, so the count stays 1.
                Assert.Equal(1, filter.GetFilterDefaultCount("DefaultRulesProduct"));

                Assert.True(filter.DisableDefaultRules("DefaultRulesProduct"));
                Assert.Equal(0, filter.GetFilterDefaultCount("DefaultRulesProduct"));
                // A second disable finds nothing to disable and returns false.
                Assert.False(filter.DisableDefaultRules("DefaultRulesProduct"));
            }
        }

        [Fact]
        public void DriverFlagsAndTheWriteBufferGoToTheAttachedFilter()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                // The write buffer can be grown both before and after attaching.
                Assert.True(filter.AddBytesToWriteBuffer(16));
                filter.AttachFilter(1000);

                // These flags need an attached filter. Each reads back as set and can be cleared
                // on its own.
                filter.FlushFilesOnClose = true;
                filter.FlushFilesOnOpen = true;
                filter.OwnProcessFiltered = true;
                filter.ReadWriteFileInPreCreatePath = true;
                Assert.Equal(new[] { true, true, true, true },
                        new[] { filter.FlushFilesOnClose, filter.FlushFilesOnOpen, filter.OwnProcessFiltered, filter.ReadWriteFileInPreCreatePath });
                filter.FlushFilesOnOpen = false;
                filter.ReadWriteFileInPreCreatePath = false;
                Assert.Equal(new[] { true, false, true, false },
                        new[] { filter.FlushFilesOnClose, filter.FlushFilesOnOpen, filter.OwnProcessFiltered, filter.ReadWriteFileInPreCreatePath });

                Assert.True(filter.AddBytesToWriteBuffer(32));
                Assert.True(filter.FlushNotificationQueue());
            }
        }

        [Fact]
        public void NtStatusToWin32ErrorMapsKnownAndWrappedStatusesAndPassesOthers()
        {
            Assert.Equal(0u, CallbackFilter.NtStatusToWin32Error(0));
            Assert.Equal(5u, CallbackFilter.NtStatusToWin32Error(unchecked((int)0xC0000022)));
            Assert.Equal(2u, CallbackFilter.NtStatusToWin32Error(unchecked((int)0xC0000034)));
            // A 0xC007xxxx status wraps a Win32 code in its low 16 bits: 0x0020 gives 32.
            Assert.Equal(32u, CallbackFilter.NtStatusToWin32Error(unchecked((int)0xC0070020)));
            // A status with no mapping comes back unchanged.
            Assert.Equal(0xC0000001u, CallbackFilter.NtStatusToWin32Error(unchecked((int)0xC0000001)));
        }

        [Fact]
        public void CallsThatTakeTheRegistrationKeyAreRefusedWhateverKeyWasSet()
        {
            // Whatever key is set, these calls fail, returning false or an invalid handle.
            CallbackFilter.SetRegistrationKey("ANY-KEY-0000");
            using (CallbackFilter filter = new CallbackFilter())
            {
                Assert.False(filter.AddReparseFileNameRule(@"C:\Reparse\*", @"D:\Target\*", "KeyProduct"));
                Assert.False(filter.DeleteReparseFileNameRule(@"C:\Reparse\*", "KeyProduct"));
                Assert.True(filter.CreateNonCbFile(@"C:\Reparse\a.txt", 0x80000000, 3, 0).IsInvalid);
                Assert.True(filter.OpenFile(@"C:\Reparse\a.txt").IsInvalid);
                filter.AttachFilter(1000);
                Assert.True(filter.CreateVirtualFile(@"\Virtual\a.txt", 0x80000000, 0, IntPtr.Zero, 1, 0, IntPtr.Zero).IsInvalid);
            }
        }
    }
}
