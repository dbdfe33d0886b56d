using System;
using CbFlt;
using Xunit;

// The driver is one per process, like the real device: tests attach one filter at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CbFlt.Tests
{
    public class RuleTests
    {
        private static void AssertRule(CallbackFilter filter, int index, string mask, string eaName, CbFltAccessFlags access, CbFltCallbackFlags callback)
        {
            string actualMask, actualEaName;
            CbFltAccessFlags actualAccess;
            CbFltCallbackFlags actualCallback;
            Assert.True(filter.GetFilterRuleEx(index, out actualMask, out actualEaName, out actualAccess, out actualCallback));
            // Comparing the fields as one array reports all four at once on failure.
            Assert.Equal(new object[] { mask, eaName, access, callback }, new object[] { actualMask, actualEaName, actualAccess, actualCallback });
        }

        private static void AssertNoRule(CallbackFilter filter, int index)
        {
            string mask, eaName;
            CbFltAccessFlags access;
            CbFltCallbackFlags callback;
            Assert.False(filter.GetFilterRuleEx(index, out mask, out eaName, out access, out callback));
            // A missing rule must clear every out value.
            Assert.Equal(new object[] { null, null, (CbFltAccessFlags)0, (CbFltCallbackFlags)0 }, new object[] { mask, eaName, access, callback });
        }

        [Fact]
        public void RulesAddedWhileDetachedAreReadBackByIndexPerKindWithTheirEaNames()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                Assert.True(filter.AddFilterAccessRule(@"C:\Cache\A\*", CbFltAccessFlags.ReadOnly));
                // The same mask in other letter case merges into the first rule. That rule keeps
                // its first spelling and gains CreateCallback.
                Assert.True(filter.AddFilterCallbackRule(@"c:\cache\a\*", CbFltCallbackFlags.CreateCallback));
                Assert.True(filter.AddFilterAccessRuleEx(@"C:\Cache\B\*", "access-ea", CbFltAccessFlags.DeleteProtect));
                Assert.True(filter.AddFilterCallbackRuleEx(@"C:\Cache\C\*", "callback-ea", CbFltCallbackFlags.ReadCallback));
                Assert.True(filter.AddPassThroughAccessRuleEx(@"C:\Cache\A\Tmp\*", "pass-ea", CbFltAccessFlags.WriteOnly));
                Assert.True(filter.AddPassThroughCallbackRule(@"C:\Cache\A\Log\*", CbFltCallbackFlags.WriteCallback));

                AssertRule(filter, 0, @"C:\Cache\A\*", null, CbFltAccessFlags.ReadOnly, CbFltCallbackFlags.CreateCallback);
                AssertRule(filter, 1, @"C:\Cache\B\*", "access-ea", CbFltAccessFlags.DeleteProtect, 0);
                AssertRule(filter, 2, @"C:\Cache\C\*", "callback-ea", 0, CbFltCallbackFlags.ReadCallback);
                // Pass-through rules are indexed on their own, so the filter rules end at index 3.
                AssertNoRule(filter, 3);

                string mask, eaName;
                CbFltAccessFlags access;
                CbFltCallbackFlags callback;
                Assert.True(filter.GetPassThroughRuleEx(0, out mask, out eaName, out access, out callback));
                Assert.Equal(new object[] { @"C:\Cache\A\Tmp\*", "pass-ea", CbFltAccessFlags.WriteOnly }, new object[] { mask, eaName, access });
                // GetPassThroughRule is the variant without the EA name.
                Assert.True(filter.GetPassThroughRule(1, out mask, out access, out callback));
                Assert.Equal(new object[] { @"C:\Cache\A\Log\*", CbFltCallbackFlags.WriteCallback }, new object[] { mask, callback });
                Assert.False(filter.GetPassThroughRule(2, out mask, out access, out callback));
            }
        }

        [Fact]
        public void DeletingClearsTheGivenFlagsAndDropsARuleWithNoFlagLeft()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                filter.AddFilterAccessRule(@"C:\Del\A\*", CbFltAccessFlags.ReadOnly | CbFltAccessFlags.DeleteProtect);
                filter.AddFilterCallbackRule(@"C:\Del\A\*", CbFltCallbackFlags.CreateCallback);
                filter.AddFilterAccessRule(@"C:\Del\B\*", CbFltAccessFlags.WriteOnly);
                filter.AddPassThroughAccessRule(@"C:\Del\A\*", CbFltAccessFlags.ReadOnly);

                // Only ReadOnly is cleared, so the rule stays with its other flags. The mask
                // matches regardless of case.
                Assert.True(filter.DeleteFilterRule(@"c:\del\a\*", CbFltAccessFlags.ReadOnly, 0));
                AssertRule(filter, 0, @"C:\Del\A\*", null, CbFltAccessFlags.DeleteProtect, CbFltCallbackFlags.CreateCallback);

                // With every flag cleared, the rule is dropped and B moves up to index 0.
                Assert.True(filter.DeleteFilterRule(@"C:\Del\A\*", CbFltAccessFlags.ClearAccessFlags, CbFltCallbackFlags.ClearCallbackFlags));
                AssertRule(filter, 0, @"C:\Del\B\*", null, CbFltAccessFlags.WriteOnly, 0);
                AssertNoRule(filter, 1);

                string mask;
                CbFltAccessFlags access;
                CbFltCallbackFlags callback;
                Assert.True(filter.GetPassThroughRule(0, out mask, out access, out callback));
                // Dropping all pass-through rules leaves the filter rules in place.
                Assert.True(filter.DeleteAllPassThroughRules());
                Assert.False(filter.GetPassThroughRule(0, out mask, out access, out callback));
                AssertRule(filter, 0, @"C:\Del\B\*", null, CbFltAccessFlags.WriteOnly, 0);

                Assert.True(filter.DeleteAllFilterRules());
                AssertNoRule(filter, 0);
            }
        }

        [Fact]
        public void AttachHandsTheCachedRulesToTheDriverAndDetachLeavesOnlyTheCachedOnes()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                // Setting this handler before attaching makes attach add PostReadCallback to every
                // rule with callback flags, pass-through rules included. B holds only access flags
                // and gets none.
                filter.OnPostReadFileC = delegate (CallbackFilter Sender, string FileName, long Position, byte[] Buffer, int BytesToRead, bool Cached, int Status, ref IntPtr UserContext) { };
                filter.AddFilterCallbackRuleEx(@"C:\Att\A\*", "ea", CbFltCallbackFlags.CreateCallback);
                filter.AddFilterAccessRule(@"C:\Att\B\*", CbFltAccessFlags.ReadOnly);
                filter.AddPassThroughCallbackRule(@"C:\Att\A\Tmp\*", CbFltCallbackFlags.CreateCallback);

                filter.AttachFilter(1000);
                Assert.True(filter.Active);
                Assert.True(filter.FilterPresent);
                AssertRule(filter, 0, @"C:\Att\A\*", "ea", 0, CbFltCallbackFlags.CreateCallback | CbFltCallbackFlags.PostReadCallback);
                AssertRule(filter, 1, @"C:\Att\B\*", null, CbFltAccessFlags.ReadOnly, 0);
                string mask;
                CbFltAccessFlags access;
                CbFltCallbackFlags callback;
                Assert.True(filter.GetPassThroughRule(0, out mask, out access, out callback));
                Assert.Equal(CbFltCallbackFlags.CreateCallback | CbFltCallbackFlags.PostReadCallback, callback);

                // A rule added while attached also shows PostReadCallback.
                Assert.True(filter.AddFilterCallbackRule(@"C:\Att\C\*", CbFltCallbackFlags.WriteCallback));
                AssertRule(filter, 2, @"C:\Att\C\*", null, 0, CbFltCallbackFlags.WriteCallback | CbFltCallbackFlags.PostReadCallback);

                filter.DetachFilter();
                Assert.False(filter.Active);
                // After detach, reads come from the cache. It never got the post flag or the rule
                // added while attached.
                AssertRule(filter, 0, @"C:\Att\A\*", "ea", 0, CbFltCallbackFlags.CreateCallback);
                AssertNoRule(filter, 2);

                // Attaching again hands over the cache once more, still without rule C.
                filter.AttachFilter(1000);
                AssertRule(filter, 1, @"C:\Att\B\*", null, CbFltAccessFlags.ReadOnly, 0);
                AssertNoRule(filter, 2);
            }
        }

        [Fact]
        public void CallsThatDoNotFitTheFilterStateThrow()
        {
            using (CallbackFilter filter = new CallbackFilter())
            {
                // These calls need an attached filter.
                Assert.Throws<ECBFltError>(() => filter.FlushFilesOnClose);
                Assert.Throws<ECBFltError>(() => filter.FlushNotificationQueue());
                Assert.Throws<ECBFltError>(() => filter.ResetTimeout(10));

                filter.AttachFilter(1000);
                // While attached, a second attach, the worker options and the handlers cannot be
                // changed.
                Assert.Throws<ECBFltError>(() => filter.AttachFilter(1000));
                Assert.Throws<ECBFltError>(() => filter.MinWorkerThreadCount = 2);
                Assert.Throws<ECBFltError>(() => filter.SerializeCallbacks = true);
                Assert.Throws<ECBFltError>(() => filter.OnCreateFileC = null);
                Assert.Throws<ECBFltError>(() => filter.OnCanFileBeDeletedC = null);
                Assert.Throws<ECBFltError>(() => filter.OnPostCanFileBeDeletedC = null);
            }
        }

        [Fact]
        public void AttachAndDisposeTellTheFilterAndVolumeHandlers()
        {
            int attached = 0, detached = 0, volumesAttached = 0, volumesDetached = 0;
            // Not in a using block, so the test can check state after each Dispose call.
            CallbackFilter filter = new CallbackFilter();
            filter.OnFilterAttach = Sender => attached++;
            filter.OnFilterDetach = Sender => detached++;
            filter.OnFilterAttachToFsVolume = (Sender, VolumeName) => volumesAttached++;
            filter.OnFilterDetachFromFsVolume = (Sender, VolumeName) => volumesDetached++;

            filter.AttachFilter(1000);
            // One volume attach is reported per logical drive.
            Assert.Equal(new[] { 1, 0, Environment.GetLogicalDrives().Length, 0 }, new[] { attached, detached, volumesAttached, volumesDetached });

            filter.Dispose();
            Assert.False(filter.Active);
            // Dispose detaches, telling the filter handler once and detaching from every attached
            // volume.
            Assert.Equal(new[] { 1, 1, volumesAttached, volumesAttached }, new[] { attached, detached, volumesAttached, volumesDetached });
            // A second Dispose must not throw.
            filter.Dispose();
        }
    }
}
