/*
 * Enables click-to-call, checks that it reports enabled, disables it, checks that it reports
 * disabled, and requires a second disable to return true as well.
 */
using CSPhone.Common;
using Xunit;

namespace CSPhone.Tests
{
    public class LyncCTCManagerTests
    {
        [Fact]
        public void EnableThenDisableClickToCall()
        {
            Assert.True(LyncCTCManager.EnableLyncCTC());
            Assert.True(LyncCTCManager.CheckLyncCTC());

            Assert.True(LyncCTCManager.DisableLyncCTC());
            Assert.False(LyncCTCManager.CheckLyncCTC());
            // Disabling what is already gone still succeeds.
            Assert.True(LyncCTCManager.DisableLyncCTC());
        }
    }
}
