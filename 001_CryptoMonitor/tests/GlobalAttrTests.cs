using CryptoMonitor;
using EaseFilter;
using Xunit;

namespace CryptoMonitor.Tests
{
    public class GlobalAttrTests
    {
        [Fact]
        public void AddFilterRuleAddsANewMaskAndRefusesOneAlreadyListedInAnyLetterCase()
        {
            GlobalAttr attr = new GlobalAttr();
            object newRule;

            Assert.True(attr.AddFilterRule((AccessFlag)1, @"d:\data\*.doc", @"d:\vault\*.doc", out newRule));
            GlobalAttr.FilterRule added = (GlobalAttr.FilterRule)newRule;
            Assert.Equal(@"d:\data\*.doc", added.FilterMask);
            Assert.Equal(@"d:\vault\*.doc", added.ReparseMask);
            // Two entries after one add, so the list already held a rule before this call.
            Assert.Equal(2, attr.FilterList.Count);

            // Masks compare regardless of letter case, so this mask counts as already listed and
            // newRule comes back null.
            Assert.False(attr.AddFilterRule((AccessFlag)1, @"D:\DATA\*.DOC", @"e:\other\*", out newRule));
            Assert.Null(newRule);
            Assert.False(attr.AddFilterRule((AccessFlag)1, @"C:\TEST\*", @"c:\test\*", out newRule));
            Assert.Null(newRule);
            Assert.Equal(2, attr.FilterList.Count);
            // A refused add leaves the existing entry with its own spelling of the mask.
            Assert.Equal(@"c:\test\*", attr.FilterList[0].FilterMask);
        }
    }
}
