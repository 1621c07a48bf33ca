using System.Collections.Concurrent;
using CSPhone.Common;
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

        [Fact]
        public void RuleWithSpacesAroundTheEqualsSignMatches()
        {
            // The drop rules, compiled once on first use (no other test uses them), with the
            // extension rule written as "^[0-9]{3,6}$ = END".
            string rules = SettingsContainer.GetDefaultSetting(SettingType.DaDNormalizationRules);
            SettingsContainer.SetSetting(SettingType.DaDNormalizationRules, rules.Replace("^[0-9]{3,6}$=END", "^[0-9]{3,6}$ = END"));
            try
            {
                Assert.Equal("4321", PhoneManager.DaDNormalizePhoneNoException("4321"));
            }
            finally
            {
                SettingsContainer.SetSetting(SettingType.DaDNormalizationRules, rules);
            }
        }
    
        /// <summary>PlaceCall refuses, through OnOperationResponse, a number the rules reject and a phone model it has no command for.</summary>
        [Theory]
        [InlineData("Polycom_VVX500", "12", "Incorrect number specified. Please check the number and try again.")]
        [InlineData("Acme_X1", "102", "\nYour phone model does not support click-to-call.\nPlease contact your administrator.")]
        public void CallThatCannotBePlacedIsRefused(string model, string number, string comment)
        {
            var responses = new BlockingCollection<PhoneManagerState>();
            using (UiThread ui = new UiThread())
            {
                ui.Run(() =>
                {
                    // No phone listens at this address.
                    PhoneManager pm = new PhoneManager(ui, "127.0.0.1:1", "user", "pin", model, "p9");
                    pm.OnOperationResponse += responses.Add;
                    pm.PlaceCallWithName(number, "Name");
                });
                PhoneManagerState response;
                Assert.True(responses.TryTake(out response, 20000), "no response");
                Assert.False(response.success);
                Assert.Equal(comment, response.comment);
            }
        }
    }
}
