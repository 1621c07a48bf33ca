using System;
using CSPhone.Common;
using Xunit;

// The exe declares MESSAGE_WINDOW_WIDTH/HEIGHT this way; the tests declare the height.
[assembly: SettingDefaultString(SettingType.MESSAGE_WINDOW_HEIGHT, "220")]
// SettingsContainer's cache is a plain Dictionary with no locking: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSPhone.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SetValueIsReadBackFromRegistryAndUnsetGivesDefault()
        {
            string url = "http://127.0.0.1/pop/" + Guid.NewGuid().ToString("N");
            SettingsContainer.SetSetting(SettingType.ScreenPopURL, url);
            Assert.Equal(url, SettingsContainer.GetSetting(SettingType.ScreenPopURL, true));

            SettingsContainer.SetSettingInt(SettingType.MaxRecentDays, 7);
            Assert.Equal(7, SettingsContainer.GetSettingInt(SettingType.MaxRecentDays, true));
            SettingsContainer.SetSettingInt(SettingType.MaxRecentDays, 31);

            Assert.Equal(@"^https?:\/\/\w", SettingsContainer.GetSetting(SettingType.ScreenPopURLTestPattern, true));
        }

        [Fact]
        public void MultiLineRulesSurviveTheRegistry()
        {
            // Stored as REG_MULTI_SZ and read back as written, with no newline added after the last line.
            SettingsContainer.SetSetting(SettingType.DaDFindSequenceRegex, "a\nb");
            Assert.Equal("a\nb", SettingsContainer.GetSetting(SettingType.DaDFindSequenceRegex, true));
            SettingsContainer.SetSetting(SettingType.DaDFindSequenceRegex, SettingsContainer.GetDefaultSetting(SettingType.DaDFindSequenceRegex));
        }

        [Fact]
        public void BadBooleanFallsBackToDefault()
        {
            SettingsContainer.SetSetting(SettingType.AlwaysOnTop, "yes");
            Assert.False(SettingsContainer.GetSettingBool(SettingType.AlwaysOnTop, true));
            SettingsContainer.SetSettingBool(SettingType.AlwaysOnTop, false, true);
        }

        [Fact]
        public void DefaultFromAssemblyAttribute()
        {
            Assert.Equal(220, SettingsContainer.GetSettingInt(SettingType.MESSAGE_WINDOW_HEIGHT, true));
        }
    }
}
