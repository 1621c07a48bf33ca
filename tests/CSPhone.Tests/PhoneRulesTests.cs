using CSPhone.Controller;
using Xunit;

namespace CSPhone.Tests
{
    public class PhoneRulesTests
    {
        [Theory]
        [InlineData("+1 (555) 123-4567", "5551234567", "(555)123-4567")]     // US number
        [InlineData("*95123", "*95123", "*95123")]                           // pickup code
        [InlineData("07700 900123", "011447700900123", "(011)44(770)090-0123")] // UK local number
        [InlineData("4321", "4321", "4321")]                                 // extension
        public void DefaultRulesNormalizeAndDisplay(string typed, string normalized, string shown)
        {
            Assert.Equal(normalized, PhoneManager.NormalizePhoneNoException(typed));
            Assert.Equal(shown, PhoneManager.DisplayPhoneNoException(normalized));
        }

        [Theory]
        [InlineData("12")]           // too short
        [InlineData("555-CALL-NOW")] // letters
        [InlineData("123456789")]    // neither extension nor full number
        [InlineData("  ")]
        public void DefaultRulesRejectNumber(string typed)
        {
            Assert.Equal("", PhoneManager.NormalizePhoneNoException(typed));
        }
    }
}
