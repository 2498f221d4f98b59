/*
 * Checks that GetMacInfo and GetMacInfoByUser return the same fixed prefix, followed by the method
 * name or the given user.
 */
using CalviBex;
using Xunit;

namespace Brabenex.Tests
{
    public class CalviBexTests
    {
        [Fact]
        public void ConnectionTestAnswersWithAndWithoutUser()
        {
            var info = new GetBrabenexMacGidInfo();
            Assert.Equal("链接成功GetMacInfo", info.GetMacInfo());
            Assert.Equal("链接成功alice", info.GetMacInfoByUser("alice"));
        }
    }
}
