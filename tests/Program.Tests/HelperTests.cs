/*
 * Checks how setting text reads as true or false, including spaces, case and null.
 */
using EyefinityPro;
using Xunit;

namespace Program.Tests
{
    public class HelperTests
    {
        [Fact]
        public void SettingTextReadsAsTrueOrFalseOrNeither()
        {
            Assert.True(Helper.TRUE(" True "));
            Assert.False(Helper.FALSE(" True "));
            Assert.True(Helper.FALSE("false"));
            Assert.False(Helper.TRUE("false"));
            // Text that is neither word reads as neither true nor false.
            Assert.False(Helper.TRUE("yes") || Helper.FALSE("yes"));
            Assert.False(Helper.TRUE(null) || Helper.FALSE(null));
        }
    }
}
