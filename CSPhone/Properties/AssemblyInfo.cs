using CSPhone.Common;

[assembly: SettingDefaultString(SettingType.MESSAGE_WINDOW_WIDTH, "370")]
[assembly: SettingDefaultString(SettingType.MESSAGE_WINDOW_HEIGHT, "220")]
